/*
 * Renders and maintains the chat pane's message list. It appends user and assistant bubbles with
 * time separators, keeps a "thinking" placeholder and tool-chain panel as the last rows, and
 * tracks image-generation job cards. It can also find a referenced bubble, scroll to it and flash
 * it. The shared state between these paths is held in `_imageJobCards`, `_activeChatImageJobId`,
 * `_thinkingPlaceholderRow`, `_thinkingToolChainBorder`, `_pendingReferences` and
 * `_lastRenderedMessageTime`. Sends and refreshes go through `DialogueOrchestrator`: any active
 * intent for the session is cancelled before `BeginIntent`, then `RouteAndRespondAsync` is
 * awaited, and the routing UI is switched off in a `finally`.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Sydario.App.Chat.Services;
using Sydario.IntelligentRouting;
using Sydario.IntelligentRouting.Core.Models;
using InputType = Sydario.IntelligentRouting.Core.Models.InputType;
using Sydario.IntelligentRouting.Orchestration;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Profile;
using Sydario.DocumentVision;
using Sydario.Logging;
using Sydario.ModelTraining.Services;
using Sydario.PostgreSQL;
using Sydario.App.Utils;
using Sydario.App.Workspace;
using Sydario.App.Workspace.Panes.Chat.Controls;
using Sydario.Knowledge.DependencyInjection;
using Sydario.Memory.DependencyInjection;

namespace Sydario.App.Workspace.Panes.Chat
{
    public partial class WorkspaceChatPane
    {
        /// <summary>
        /// Creates a card in the Loading state under a fresh Guid and makes it the active job. The
        /// card is wrapped in a Border tagged "chatImageJobCard" so
        /// `FinalizeChatImageJobCardsIntoBubble` can find and remove it later. The returned id is
        /// what `CompleteImageJob` expects.
        /// </summary>
        public Guid ShowImageJobPlaceholder()
        {
            var jobId = Guid.NewGuid();
            var jobCard = new ChatImageJobCard { JobState = ChatImageJobState.Loading };
            _imageJobCards[jobId] = jobCard;
            // Replaces any earlier active id. The earlier card stays in `_imageJobCards` and on
            // screen.
            _activeChatImageJobId = jobId;

            var border = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(12, 6, 56, 6),
                Child = jobCard,
                Tag = "chatImageJobCard"
            };

            // The field can still point at a row already removed from the panel, hence the
            // Contains check. When the row is live, the card goes directly above it so the
            // thinking cluster stays at the bottom.
            if (_thinkingPlaceholderRow != null && ChatMessages.Children.Contains(_thinkingPlaceholderRow))
            {
                var thinkingIndex = ChatMessages.Children.IndexOf(_thinkingPlaceholderRow);
                ChatMessages.Children.Insert(thinkingIndex, border);
            }
            else
            {
                ChatMessages.Children.Add(border);
            }

            ScrollToBottom();
            return jobId;
        }

        /// <summary>
        /// An unknown id returns without effect. Success needs both the flag and a non-blank path.
        /// For example, `success=true` with an empty path goes to `SetFailed` with whatever
        /// `errorMessage` was passed, possibly null.
        /// </summary>
        public void CompleteImageJob(Guid jobId, string imagePath, bool success, string errorMessage = null)
        {
            if (!_imageJobCards.TryGetValue(jobId, out var jobCard))
                return;

            if (success && !string.IsNullOrWhiteSpace(imagePath))
            {
                jobCard.ImagePath = imagePath;
                jobCard.JobState = ChatImageJobState.Success;
            }
            else
            {
                jobCard.SetFailed(errorMessage);
            }

            // The active id is cleared only when it matches, so completing an older job does not
            // detach the current one.
            if (_activeChatImageJobId == jobId)
                _activeChatImageJobId = null;
        }

        /// <summary>
        /// The signal kind is matched case-insensitively. "done" takes the payload as the image
        /// path, and "fail" takes it as the error message.
        /// </summary>
        private void HandleChatImageJobSignal(string kind, string payload)
        {
            if (string.Equals(kind, "start", StringComparison.OrdinalIgnoreCase))
            {
                // A repeated "start" is ignored while the active card is still Placeholder or
                // Loading, so duplicate start signals do not stack cards. Once that card has
                // succeeded or failed, a new start creates a new card.
                if (_activeChatImageJobId is { } active
                    && _imageJobCards.TryGetValue(active, out var activeCard)
                    && activeCard.JobState is ChatImageJobState.Placeholder or ChatImageJobState.Loading)
                    return;

                ShowImageJobPlaceholder();
                return;
            }

            // Any kind other than "start" makes sure a card exists. A "done" with no preceding
            // "start" still gets a card, which is then completed at once. An unrecognised kind
            // only leaves a Loading card behind.
            var jobId = _activeChatImageJobId;
            if (jobId == null)
                jobId = ShowImageJobPlaceholder();

            if (string.Equals(kind, "done", StringComparison.OrdinalIgnoreCase))
            {
                CompleteImageJob(jobId.Value, payload, true);
                return;
            }

            if (string.Equals(kind, "fail", StringComparison.OrdinalIgnoreCase))
            {
                CompleteImageJob(jobId.Value, null, false, payload);
            }
        }

        /// <summary>
        /// Merges the explicit paths with the images of every successful job card, explicit paths
        /// first. Blank, missing and duplicate files are skipped. Order counts only accepted files.
        /// Example: [a.png, gone.png, A.PNG] followed by one successful card at b.png gives a.png
        /// with Order 0 and b.png with Order 1. gone.png fails `File.Exists`, and A.PNG collides
        /// with a.png under the case-insensitive set.
        /// </summary>
        private List<MessagePartDto> BuildGeneratedImageParts(IReadOnlyList<string> paths)
        {
            var parts = new List<MessagePartDto>();
            var order = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AppendPath(string path)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return;

                // Resolving to a full path makes relative and absolute spellings of the same file
                // collide in `seen`.
                var normalized = Path.GetFullPath(path);
                if (!seen.Add(normalized))
                    return;

                var info = new FileInfo(normalized);
                parts.Add(new MessagePartDto
                {
                    Kind = MessagePartKind.Image,
                    FilePath = normalized,
                    Mime = GuessImageMime(info.Name),
                    Order = order++
                });
            }

            if (paths != null)
            {
                foreach (var path in paths)
                    AppendPath(path);
            }

            foreach (var card in _imageJobCards.Values)
            {
                if (card.JobState == ChatImageJobState.Success)
                    AppendPath(card.ImagePath);
            }

            return parts;
        }

        /// <summary>
        /// The extension is lowercased, so ".JPG" maps to image/jpeg. Any other or absent extension
        /// falls back to image/png.
        /// </summary>
        private static string GuessImageMime(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                _ => "image/png",
            };
        }

        /// <summary>
        /// An empty list leaves the cards on screen and the job state untouched. Otherwise every
        /// tagged job-card Border is removed and all job tracking is reset.
        /// </summary>
        private void FinalizeChatImageJobCardsIntoBubble(IReadOnlyList<MessagePartDto> imageParts)
        {
            if (imageParts.Count == 0)
                return;

            var placeholders = new List<UIElement>();
            foreach (var child in ChatMessages.Children)
            {
                if (child is Border border && border.Tag is string tag && tag == "chatImageJobCard")
                    placeholders.Add(border);
            }

            // Removal runs in a second loop so the panel's children are not modified while they
            // are being enumerated.
            foreach (var placeholder in placeholders)
                ChatMessages.Children.Remove(placeholder);

            _imageJobCards.Clear();
            _activeChatImageJobId = null;
        }

        /// <summary>
        /// Scans only top-level rows and takes the first whose meta has the given message id. If
        /// none matches, an error toast is shown and nothing scrolls.
        /// </summary>
        private void ScrollToAndFlashReferencedMessage(Guid messageId)
        {
            FrameworkElement target = null;
            foreach (var child in ChatMessages.Children)
            {
                if (child is not FrameworkElement fe)
                    continue;
                var meta = TryGetBubbleMeta(fe);
                if (meta?.MessageId == messageId)
                {
                    target = fe;
                    break;
                }
            }

            if (target == null)
            {
                ShowActionToast("原消息已不在当前列表中", true);
                return;
            }

            // `UpdateLayout` after `BringIntoView` makes the transform below reflect the new
            // scroll position.
            target.BringIntoView();
            ChatScrollViewer.UpdateLayout();
            try
            {
                var p = target.TransformToAncestor(ChatScrollViewer).Transform(new Point(0, 0));
                // Places the row's top 24 px below the viewport top, floored at 0. Example: offset
                // 500 with the row at Y=300 in the viewer gives 776. A row at Y=10 with offset 0
                // gives -14, which is clamped to 0.
                var desired = ChatScrollViewer.VerticalOffset + p.Y - 24;
                if (desired < 0)
                    desired = 0;
                ChatScrollViewer.ScrollToVerticalOffset(desired);
            }
            catch
            {
                /* 布局未完成时忽略微调 */
            }

            // Fire-and-forget, so the flash does not delay the caller.
            _ = FlashChatRowAsync(target);
        }

        /// <summary>
        /// Two on/off cycles (160 ms highlighted, 140 ms restored), about 600 ms in total. The
        /// brush captured before the loop is restored after each cycle. If no bubble Border is
        /// found, nothing flashes.
        /// </summary>
        private async Task FlashChatRowAsync(FrameworkElement row)
        {
            var bubble = FindMessageBubbleBorder(row);
            if (bubble == null)
                return;

            var original = bubble.Background;
            var flash = new SolidColorBrush(Color.FromRgb(255, 224, 130));
            try
            {
                for (var i = 0; i < 2; i++)
                {
                    bubble.Background = flash;
                    await Task.Delay(160);
                    bubble.Background = original;
                    await Task.Delay(140);
                }
            }
            catch
            {
                bubble.Background = original;
            }
        }

        /// <summary>定位真正承载用户/助手气泡的 Border（排除引用摘要、反馈按钮等）；优先从行最外层主容器浅层查找。</summary>
        private static Border FindMessageBubbleBorder(FrameworkElement row)
        {
            // Only the row's logical children and grandchildren are checked, in order, and the
            // first accepted Border wins. A row that is not a Panel, or one where nothing matches,
            // falls back to a full visual-tree search.
            if (row is Panel rowPanel)
            {
                foreach (UIElement child in rowPanel.Children)
                {
                    if (TryGetPrimaryBubbleBorder(child, out var border))
                        return border;

                    if (child is Panel childPanel)
                    {
                        foreach (UIElement grandChild in childPanel.Children)
                        {
                            if (TryGetPrimaryBubbleBorder(grandChild, out border))
                                return border;
                        }
                    }
                }
            }

            return FindDescendantColoredBorder(row);
        }

        /// <summary>
        /// The order of the checks matters. Reference-summary tags are rejected first, even when
        /// coloured. The "messageBubble" tag is then accepted whatever the background. After that,
        /// any Border with a solid brush of non-zero alpha is accepted.
        /// </summary>
        private static bool TryGetPrimaryBubbleBorder(UIElement element, out Border border)
        {
            border = null;
            if (element is not Border b)
                return false;

            if (b.Tag is string tag
                && (tag == "bubbleReferences" || tag == "bubbleReferenceRow"))
                return false;

            if (b.Tag is string bubbleTag && bubbleTag == "messageBubble")
            {
                border = b;
                return true;
            }

            // Alpha > 0 already rules out a fully transparent brush of any colour. The reference
            // comparison only excludes the shared `Transparent` instance.
            if (b.Background is SolidColorBrush scb
                && scb.Color.A > 0
                && scb != Brushes.Transparent)
            {
                border = b;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Depth-first, pre-order walk of the visual tree, returning the first solid,
        /// non-transparent Border. Borders carrying `ChatBubbleMeta` are not returned, but their
        /// children are still searched. Returns null when nothing qualifies, including when the row
        /// has no visual children yet.
        /// </summary>
        private static Border FindDescendantColoredBorder(DependencyObject root)
        {
            var n = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is Border b
                    && b.Background is SolidColorBrush scb
                    && scb.Color.A > 0
                    && scb != Brushes.Transparent
                    && b.Tag is not ChatBubbleMeta)
                {
                    // The `continue` also skips recursing into the reference Border, so nothing
                    // inside a reference summary can be chosen.
                    if (b.Tag is string bubbleTag
                        && (bubbleTag == "bubbleReferences" || bubbleTag == "bubbleReferenceRow"))
                        continue;
                    return b;
                }

                var inner = FindDescendantColoredBorder(child);
                if (inner != null)
                    return inner;
            }

            return null;
        }

        // ===== 引用 / 反馈（文件级方法，类型使用本类 nested PendingReference） =====

        private void ReferenceBubble(ChatBubbleMeta meta)
        {
            if (!meta.MessageId.HasValue || meta.MessageId.Value == Guid.Empty)
            {
                ShowActionToast("该消息尚无 ID，无法引用", true);
                return;
            }

            if (_pendingReferences.Any(r => r.MessageId == meta.MessageId.Value))
            {
                ShowActionToast("该消息已在引用列表中", false);
                return;
            }

            _pendingReferences.Add(new PendingReference
            {
                MessageId = meta.MessageId.Value,
                Content = meta.Content ?? string.Empty,
                IsUser = meta.IsUser
            });
            UpdateReferencedHintUi();
            ShowActionToast($"已引用（共 {_pendingReferences.Count} 条）", false);
        }

        // ===== 路由编排器接入 =====

        /// <summary>
        /// 基于 DialogueOrchestrator 的统一编排路径：
        ///   BeginIntent → RouteAndRespondAsync（并发意图分类 + 流池 + 单一收尾）
        /// </summary>
        private async Task ProcessSendWithOrchestratorAsync(
            string message,
            Guid userMessageId,
            IReadOnlyList<Guid> referencedIds,
            IReadOnlyList<MessageReferenceItem> referencedItems = null,
            string attachedFilesJson = null,
            int attachedFilesCount = 0,
            bool forceKbSearch = false,
            bool fullChainReasoning = false,
            bool deepThink = false,
            bool forceImageGen = false,
            IReadOnlyList<(Guid DocumentId, string FileName)> citedKbDocuments = null,
            InputType inputType = InputType.Text,
            IReadOnlyList<MessagePartDto> messageParts = null)
        {
            // `GetRequiredService` throws when the orchestrator is not registered, before any UI
            // changes are made.
            var app = (App)System.Windows.Application.Current;
            var orchestrator = app.Services.GetRequiredService<DialogueOrchestrator>();

            var sessionKey = GetSessionKey();
            // Each send gets a new turn id, and the same id is passed as a Guid to
            // `RouteAndRespondAsync` and as a string in `UserInput`.
            var turnId = Guid.NewGuid();
            // Null optional lists become empty lists. `ImageGenerationLoadingAlreadyShown` is true
            // only when image generation is forced and a job card is already active, for example
            // after a "start" signal. The emotion is read from `AgentExecutionService` at send
            // time.
            var input = new UserInput
            {
                UserId = GetCurrentUserId(),
                SessionId = _sessionId,
                Content = message,
                Type = inputType,
                Timestamp = DateTime.UtcNow,
                TurnId = turnId.ToString(),
                ReferencedMessageIds = referencedIds?.ToList() ?? new List<Guid>(),
                ReferencedMessages = referencedItems?.ToList() ?? new List<MessageReferenceItem>(),
                AttachedFilesJson = attachedFilesJson,
                AttachedFilesCount = attachedFilesCount,
                ImageGenerationLoadingAlreadyShown = forceImageGen && _activeChatImageJobId != null,
                ForceKbSearch = forceKbSearch,
                FullChainReasoning = fullChainReasoning,
                DeepThink = deepThink,
                ForceImageGeneration = forceImageGen,
                CitedKnowledgeDocuments = citedKbDocuments?.Select(c => c.DocumentId).ToList() ?? new List<Guid>(),
                FrozenCurrentEmotion = AgentExecutionService.LastDispatchState?.Emotion,
                MessageParts = messageParts?.ToList() ?? new List<MessagePartDto>()
            };

            // 进 thinking
            await Dispatcher.InvokeAsync(() =>
            {
                // The UI changes run through `Dispatcher`, so they execute on the UI thread
                // whichever thread resumes this method. The progress flag is reset before the
                // placeholder is shown.
                _progressBubbleShown = false;
                ShowThinkingPlaceholder();
                SetRoutingUiActive(true, false);
            });

            // 先取消同 session 已有活动意图把旧气泡清掉
            //   - HandleToolRequestAsync (自动搜索路径..) 可能已经开过一个意图
            //   - 不先取消 BeginIntent 会抛「already has active intent」
            if (orchestrator.HasActiveIntent(sessionKey))
            {
                try { orchestrator.CancelActive(sessionKey); } catch { /* best-effort */ }
            }

            // 登记意图（检测到 HasActiveIntent 仍异常时再兜底 cancel 一次）
            DialogueIntent intent;
            // The filter matches the exception message text exactly, and recovery is one extra
            // cancel plus one retry. A second failure, or any other exception, propagates to the
            // caller.
            try
            {
                intent = orchestrator.BeginIntent(
                    sessionKey,
                    input,
                    DialogueIntentKind.NormalChat,
                    userMessageId,
                    referencedIds ?? Array.Empty<Guid>());
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("already has active intent", StringComparison.Ordinal))
            {
                try { orchestrator.CancelActive(sessionKey, "orchestrator-busy-recover"); } catch { }
                intent = orchestrator.BeginIntent(
                    sessionKey,
                    input,
                    DialogueIntentKind.NormalChat,
                    userMessageId,
                    referencedIds ?? Array.Empty<Guid>());
            }

            // The `finally` switches the routing UI off even when `RouteAndRespondAsync` throws.
            // The exception still reaches the caller.
            try
            {
                await RouteAndRespondAsync(
                    message,
                    userMessageId,
                    turnId,
                    input,
                    intent,
                    orchestrator,
                    sessionKey,
                    referencedIds ?? Array.Empty<Guid>());
            }
            finally
            {
                await Dispatcher.InvokeAsync(() => SetRoutingUiActive(false, false));
            }

            // 不自动把焦点拉回输入框；用户可先继续浏览记录或思考链
        }

        /// <summary>
        /// Regenerates the trailing assistant reply for a turn. After the precondition checks, it
        /// records refresh feedback, marks the old message superseded by a pre-generated id, hides
        /// the old row and resets the thinking UI. It then replaces any active intent and routes
        /// again with `SkipHabit` set. Any exception inside the try is shown as a new assistant
        /// bubble.
        /// </summary>
        private async Task ProcessRefreshTurnAsync(
            Guid turnId,
            string userInput,
            string previousAssistantContent,
            string previousRoutingJson,
            ChatBubbleMeta oldMeta,
            FrameworkElement oldRow)
        {
            if (string.IsNullOrWhiteSpace(userInput))
            {
                ShowActionToast("无法刷新：缺少原用户问题", false);
                return;
            }

            // Only a row that `IsTrailingRefreshableAssistantRow` accepts can be refreshed.
            // Otherwise the refresh button visibility is resynced so a stale button does not stay
            // visible.
            if (oldRow == null || !IsTrailingRefreshableAssistantRow(oldRow))
            {
                ShowActionToast("仅最新一条回复支持刷新", false);
                SyncRefreshButtonVisibility();
                return;
            }

            try
            {
                var app = (App)System.Windows.Application.Current;
                var sp = app.Services;
                var orchestrator = sp.GetRequiredService<DialogueOrchestrator>();
                var sessionKey = GetSessionKey();

                // Without a matching user bubble in the list, a fresh Guid stands in as the user
                // message id.
                var userMessageId = FindUserMessageIdForTurn(turnId) ?? Guid.NewGuid();

                // 上一轮反馈落 features_jsonb（与关键词反馈一致）
                await RecordRefreshFeedbackAsync(
                    turnId, userInput, previousAssistantContent, previousRoutingJson);

                // 新轮次给新助手消息一个稳定 Guid，先 merge 了再启新流式气泡
                var newAssistantId = Guid.NewGuid();

                // The supersede metadata points at `newAssistantId` in "N" form (32 hex digits, no
                // hyphens). The step is skipped when the old id or the PostgreSQL service is
                // absent. Database errors are caught so the refresh continues.
                var oldAssistantId = oldMeta?.MessageId;
                if (oldAssistantId != null)
                {
                    try
                    {
                        var pg = sp.GetService<IPostgreSQLService>();
                        if (pg != null)
                        {
                            await pg.MergeConversationMessageMetadataAsync(
                                oldAssistantId.Value,
                                new Dictionary<string, object>
                                {
                                    ["is_superseded"] = true,
                                    ["superseded_by"] = newAssistantId.ToString("N"),
                                    ["supersede_reason"] = "refresh"
                                });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // The old row is collapsed rather than removed, so it remains in
                // `ChatMessages.Children`.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (oldRow != null)
                        oldRow.Visibility = Visibility.Collapsed;
                });

                // SkipHabit=true → KeywordProcessingFilter 跳过本轮的 RecordWordCount/
                //   WordAlignment。刷新 = 重新生成回答，输入字词完全等同上一轮，
                //   再统计一遍会让同一段问题被反复计数。
                var input = new UserInput
                {
                    UserId = GetCurrentUserId(),
                    SessionId = _sessionId,
                    Content = userInput,
                    Type = InputType.Text,
                    Timestamp = DateTime.UtcNow,
                    TurnId = turnId.ToString(),
                    SkipHabit = true
                };

                await Dispatcher.InvokeAsync(() =>
                {
                    ClearThinkingUi();
                    _progressBubbleShown = false;
                    ShowThinkingPlaceholder();
                    SetRoutingUiActive(true, false);
                });

                // Unlike the send path, this cancel and the `BeginIntent` below have no retry. A
                // failure falls through to the outer catch and appears as an error bubble.
                if (orchestrator.HasActiveIntent(sessionKey))
                {
                    orchestrator.CancelActive(sessionKey, "refresh");
                }

                var intent = orchestrator.BeginIntent(
                    sessionKey,
                    input,
                    DialogueIntentKind.NormalChat,
                    userMessageId,
                    Array.Empty<Guid>());

                try
                {
                    // Passes no reference ids, plus the same `newAssistantId` that was written as
                    // superseded_by above.
                    await RouteAndRespondAsync(
                        userInput,
                        userMessageId,
                        turnId,
                        input,
                        intent,
                        orchestrator,
                        sessionKey,
                        Array.Empty<Guid>(),
                        null,
                        true,
                        newAssistantId);
                }
                finally
                {
                    await Dispatcher.InvokeAsync(() => SetRoutingUiActive(false, false));
                }
            }
            catch (Exception ex)
            {
                // The error bubble gets its own fresh id. The routing UI is switched off with the
                // second flag set, unlike the normal exit.
                await Dispatcher.InvokeAsync(() =>
                {
                    ClearThinkingUi();
                    SetRoutingUiActive(false, true);
                    AddAIMessage("刷新失败：" + ex.Message, messageId: Guid.NewGuid());
                    ScrollToBottom();
                });
            }
        }

        /// <summary>
        /// Returns the id of the first user bubble whose meta has this turn id and a non-null
        /// message id. Rows without `ChatBubbleMeta` in their Tag are skipped.
        /// </summary>
        private Guid? FindUserMessageIdForTurn(Guid turnId)
        {
            foreach (var child in ChatMessages.Children)
            {
                if (child is not FrameworkElement fe)
                    continue;
                if (fe.Tag is not ChatBubbleMeta meta || !meta.IsUser)
                    continue;
                if (meta.TurnId == turnId && meta.MessageId != null)
                    return meta.MessageId;
            }

            return null;
        }

        /// <summary>刷新前记反馈：与关键词反馈一致，落 features_jsonb.routing_feedback</summary>
        private async Task RecordRefreshFeedbackAsync(
            Guid turnId,
            string userInput,
            string previousAssistantContent,
            string previousRoutingJson)
        {
            // The persistence service is optional. When it is missing, nothing is recorded. The
            // save runs inside `Task.Run`, so it starts on a pool thread rather than the UI
            // thread. Any exception is caught, so a failed feedback write never blocks the
            // refresh.
            try
            {
                var app = (App)System.Windows.Application.Current;
                var persistence = app.Services.GetService<TrainingPersistenceService>();
                if (persistence == null)
                    return;

                // "O" gives a round-trip ISO 8601 UTC timestamp.
                var metadata = new Dictionary<string, object>
                {
                    ["feedback_source"] = "refresh",
                    ["feedback_kind"] = "refresh",
                    ["timestamp"] = DateTime.UtcNow.ToString("O"),
                    ["superseded_response"] = previousAssistantContent,
                    ["step_index"] = 0
                };

                await Task.Run(async () =>
                {
                    await persistence.SaveRoutingFeedbackAsync(
                        GetCurrentUserId(),
                        userInput,
                        previousAssistantContent,
                        previousRoutingJson,
                        true,
                        "用户刷新再生成",
                        _sessionId,
                        turnId,
                        metadata).ConfigureAwait(false);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null lists become empty arrays, and the time is converted to local, defaulting to now.
        /// User bubbles always take part in time-separator tracking. History loads skip the
        /// refresh-button sync, which otherwise runs after each live user message.
        /// </summary>
        private void AddUserMessage(
            string message,
            Guid? messageId = null,
            Guid? turnId = null,
            DateTime? createdAt = null,
            IReadOnlyList<MessageReferenceItem> references = null,
            IReadOnlyList<ChatAttachmentItem> attachments = null,
            IReadOnlyList<(Guid DocumentId, string FileName)> knowledgeCitations = null,
            IReadOnlyList<MessagePartDto> parts = null,
            bool fromHistory = false)
        {
            var t = ChatTimeDisplay.ToLocal(createdAt ?? DateTime.Now);
            var safeParts = parts ?? Array.Empty<MessagePartDto>();
            var meta = new ChatBubbleMeta
            {
                MessageId = messageId,
                TurnId = turnId,
                LocalTime = t,
                Content = message,
                IsUser = true,
                AllowActions = true,
                References = references ?? Array.Empty<MessageReferenceItem>(),
                Attachments = attachments ?? Array.Empty<ChatAttachmentItem>(),
                KnowledgeCitations = knowledgeCitations ?? Array.Empty<(Guid, string)>(),
                Parts = safeParts
            };
            AppendChatBubble(CreateUserMessageElement(message, safeParts), meta, trackTime: true);
            if (!fromHistory)
                SyncRefreshButtonVisibility();
        }

        /// <summary>
        /// Leaked style markers are stripped first, so the later checks see the cleaned text. Text
        /// containing the thinking marker is treated as transient: it gets no references, no
        /// actions and no time tracking, and it never triggers the refresh-button sync.
        /// </summary>
        private void AddAIMessage(
            string message,
            Guid? turnId = null,
            string routingOutputJson = null,
            string userInput = null,
            IdentityRenameProposal identityProposal = null,
            Guid? messageId = null,
            DateTime? createdAt = null,
            IReadOnlyList<MessageReferenceItem> references = null,
            bool isRefreshRevision = false,
            bool fromHistory = false,
            IReadOnlyList<MessagePartDto> parts = null)
        {
            message = AssistantTextSanitizer.StripLeakedStyleMarkers(message);
            var isTransient = message.Contains("正在思考", StringComparison.Ordinal);
            var t = ChatTimeDisplay.ToLocal(createdAt ?? DateTime.Now);
            var safeRefs = isTransient ? Array.Empty<MessageReferenceItem>()
                : AssistantMessageReferenceResolver.Resolve(references);
            var safeParts = parts ?? Array.Empty<MessagePartDto>();

            var meta = new ChatBubbleMeta
            {
                MessageId = messageId,
                TurnId = turnId,
                LocalTime = t,
                Content = message,
                IsUser = false,
                AllowActions = !isTransient,
                References = safeRefs,
                RoutingOutputJson = routingOutputJson,
                UserInputForTurn = userInput,
                IsRefreshRevision = isRefreshRevision,
                Parts = safeParts
            };

            AppendChatBubble(CreateAIMessageElement(
                message,
                turnId,
                routingOutputJson,
                userInput,
                identityProposal,
                isRefreshRevision,
                !fromHistory,
                enableSpeakAction: true,
                parts: safeParts), meta, trackTime: !isTransient);

            // The refresh button is resynced only for a live, non-transient reply that has both a
            // turn id and routing output.
            if (!fromHistory && !isTransient && turnId.HasValue && !string.IsNullOrEmpty(routingOutputJson))
                SyncRefreshButtonVisibility();
        }

        /// <summary>
        /// Wraps the bubble in its action row and places it above the thinking cluster when one is
        /// live. Only time-tracked messages can add a separator or move `_lastRenderedMessageTime`,
        /// so transient bubbles never affect separator spacing. Because each insert uses the
        /// thinking row's current index, a separator followed by a row ends up ordered separator,
        /// row, thinking placeholder.
        /// </summary>
        private void AppendChatBubble(Border bubble, ChatBubbleMeta meta, bool trackTime)
        {
            var row = WrapBubbleWithActions(bubble, meta);
            var insertBeforeThinking = ShouldInsertBeforeThinkingCluster(meta);

            void AddOrInsert(UIElement element)
            {
                if (insertBeforeThinking && _thinkingPlaceholderRow != null && ChatMessages.Children.Contains(_thinkingPlaceholderRow))
                {
                    var thinkingIndex = ChatMessages.Children.IndexOf(_thinkingPlaceholderRow);
                    ChatMessages.Children.Insert(thinkingIndex, element);
                    return;
                }

                ChatMessages.Children.Add(element);
            }

            if (trackTime)
            {
                if (ChatTimeDisplay.ShouldShowSeparator(_lastRenderedMessageTime, meta.LocalTime))
                    AddOrInsert(CreateTimeHintElement(meta.LocalTime));

                AddOrInsert(row);
                _lastRenderedMessageTime = meta.LocalTime;
                return;
            }

            AddOrInsert(row);
        }

        /// <summary>
        /// Returns false when no placeholder is live, so the bubble is appended. Also returns false
        /// for a non-action bubble containing the thinking marker, so the placeholder itself is
        /// never placed above an existing one. Everything else goes above the cluster.
        /// </summary>
        private bool ShouldInsertBeforeThinkingCluster(ChatBubbleMeta meta)
        {
            if (_thinkingPlaceholderRow == null || !ChatMessages.Children.Contains(_thinkingPlaceholderRow))
                return false;

            if (!meta.AllowActions && meta.Content?.Contains("正在思考", StringComparison.Ordinal) == true)
                return false;

            return true;
        }

        /// <summary>
        /// When a placeholder is already live, the cluster is only moved to the bottom. Otherwise
        /// no placeholder is live, so `AddAIMessage` appends at the end and the last child is the
        /// new row that gets captured.
        /// </summary>
        private void ShowThinkingPlaceholder()
        {
            if (_thinkingPlaceholderRow != null && ChatMessages.Children.Contains(_thinkingPlaceholderRow))
            {
                EnsureThinkingClusterAtBottom();
                return;
            }

            AddAIMessage(ThinkingPlaceholderText);
            if (ChatMessages.Children.Count > 0)
                _thinkingPlaceholderRow = ChatMessages.Children[^1];

            EnsureThinkingToolChainPanel();
            EnsureThinkingClusterAtBottom();
        }

        /// <summary>
        /// Both elements are removed before being re-added, because adding an element that is
        /// already a child of the panel throws. The result is the placeholder and then the
        /// tool-chain panel, if any, as the last children.
        /// </summary>
        private void EnsureThinkingClusterAtBottom()
        {
            if (_thinkingPlaceholderRow == null)
                return;

            if (ChatMessages.Children.Contains(_thinkingPlaceholderRow))
                ChatMessages.Children.Remove(_thinkingPlaceholderRow);

            if (_thinkingToolChainBorder != null && ChatMessages.Children.Contains(_thinkingToolChainBorder))
                ChatMessages.Children.Remove(_thinkingToolChainBorder);

            ChatMessages.Children.Add(_thinkingPlaceholderRow);
            if (_thinkingToolChainBorder != null)
                ChatMessages.Children.Add(_thinkingToolChainBorder);
        }

        /// <summary>
        /// The "chatTimeSeparator" tag is what `IsTimeHintElement` checks for.
        /// </summary>
        private static TextBlock CreateTimeHintElement(DateTime messageTime)
        {
            return new TextBlock
            {
                Text = ChatTimeDisplay.FormatHint(messageTime),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 154)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 2),
                Tag = "chatTimeSeparator"
            };
        }

        private static bool IsTimeHintElement(UIElement element)
        {
            return element is FrameworkElement fe && fe.Tag is string tag && tag == "chatTimeSeparator";
        }

        /// <summary>
        /// Yields the local time only for rows whose Tag is `ChatBubbleMeta`. Separators and image
        /// job cards yield null.
        /// </summary>
        private static DateTime? TryGetStampedMessageTime(UIElement element)
        {
            if (element is not FrameworkElement fe || fe.Tag is not ChatBubbleMeta meta)
                return null;

            return meta.LocalTime;
        }

        /// <summary>
        /// Returns null for elements that are not FrameworkElements and for Tags of any other type.
        /// </summary>
        private static ChatBubbleMeta TryGetBubbleMeta(UIElement element)
        {
            return element is FrameworkElement fe ? fe.Tag as ChatBubbleMeta : null;
        }
    }
}
