/*
 * Handles the chat pane's conversation history: it saves assistant replies, loads recent messages
 * from PostgreSQL, pages in older ones with a cursor, and checks whether feedback should start
 * routing-model training. The first load and each later page ask for one row more than they show,
 * so they can tell whether older history remains. UpdateHistoryCursor then records the oldest
 * shown message so the next page can continue from it. The shared _isHistoryLoading flag keeps the
 * two load paths from overlapping, and it also decides whether the "load more" button is enabled.
 * Rows added to the top keep their time separators in order and keep the user's scroll position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Utils;
using Sydario.App.Services.Voice;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using MessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;
using Sydario.IntelligentRouting.Prompt;

namespace Sydario.App.Workspace.Panes.Chat;

/// <summary>
/// 主工作区聊天面板
/// </summary>
public partial class WorkspaceChatPane : UserControl
{
    /// <summary>
    /// 消息完成后检查并触发自动学习
    /// Session 完成或反馈收集完成后是主要触发点
    /// </summary>
    private async System.Threading.Tasks.Task CheckAndTriggerAutoTrainingAsync(string userId, UIElement? anchorMessage = null)
    {
        // Any failure, including a missing service, ends quietly here. Training is a side effect
        // and must not break the chat flow.
        try
        {
            var services = ((App)System.Windows.Application.Current).Services;

            // 获取 AutoTrainingTriggerService
            var autoTrainingService = services.GetService<Sydario.ModelTraining.Services.AutoTrainingTriggerService>();
            // When the service is not registered, one is built from its registered parts. If any
            // of those parts is missing, the method gives up instead.
            if (autoTrainingService == null)
            {
                // 如果服务未配置，尝试手动创建
                var persistenceService = services.GetService<Sydario.ModelTraining.Services.TrainingPersistenceService>();
                var dataService = services.GetService<Sydario.ModelTraining.Services.RoutingTrainingDataService>();
                var trainingService = services.GetService<Sydario.ModelTraining.API.IModelTrainingService>();

                // All three dependencies are needed by the constructor below, so one null is
                // enough to skip training for this call.
                if (persistenceService == null || dataService == null || trainingService == null)
                {
                    return;
                }

                // 创建自动学习服务
                var logger = services.GetService<WslContainerd.Logging.Abstractions.IWslContainerdLogger>();
                if (logger == null)
                {
                    return;
                }
                // If no AutoTrainingOptions is registered, the fallbacks are 100 samples, a 7-day
                // cooldown and 4 samples for manual training.
                var opts = services.GetService<Sydario.ModelTraining.Configuration.AutoTrainingOptions>();
                autoTrainingService = new Sydario.ModelTraining.Services.AutoTrainingTriggerService(
                    persistenceService,
                    dataService,
                    trainingService,
                    logger,
                    minSamples: opts?.MinSamples ?? 100,
                    trainingCooldownDays: opts?.CooldownDays ?? 7,
                    manualMinSamples: opts?.ManualTrainingMinSamples ?? 4);
            }

            // 检查并触发训练
            var autoTrainingStarted = await autoTrainingService.CheckAndTriggerAutoTrainingAsync(
                userId, default, false, "feedback");

            // The toast appears only when the service reports that it actually started a run, not
            // on every check.
            if (autoTrainingStarted)
            {
                // The toast touches WPF elements, so it goes through the Dispatcher. After the
                // await, the code may be running off the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    ShowFeedbackToast("🧠 反馈已达阈值，已自动启动路由模型训练", isError: false, anchorMessage: anchorMessage);
                });

                // 刷新路由模型训练状态
                await RefreshActiveRoutingModelStatusAsync();
                // Both status refreshes run after the toast, so the pane shows the new training
                // state once the run has begun.
                await RefreshFeedbackTrainingStatusAsync();
            }
        }
        catch (Exception ex)
        {
            // 自动学习失败不应阻塞主流程
            System.Diagnostics.Debug.WriteLine($"[自动学习] 检查和触发失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 将AI响应写入对话历史
    /// </summary>
    private async System.Threading.Tasks.Task StoreAssistantMessageAsync(
        UserInput input,
        Guid turnId,
        string aiResponse,
        Guid messageId,
        Dictionary<string, object>? metadata = null)
    {
        // Every exception is swallowed. A storage failure must never interrupt showing the reply.
        try
        {
            var services = ((App)System.Windows.Application.Current).Services;
            // PostgreSQL comes first. The memory storage tool below is used only when no
            // PostgreSQL service is registered.
            var postgreSQLService = services.GetService<IPostgreSQLService>();

            if (postgreSQLService != null)
            {
                // A session id that is a GUID becomes the conversation id, so replies in one
                // session share a conversation. A session id that is not a GUID gets a fresh id on
                // every call.
                var conversationId = Guid.TryParse(input.SessionId, out var sessionConversationId)
                    ? sessionConversationId
                    : Guid.NewGuid();

                // The title takes at most the first 8 characters of the session id. For example, a
                // 36-character GUID string gives "对话-" followed by its first 8 characters.
                await postgreSQLService.UpsertConversationAsync(
                    conversationId,
                    input.UserId,
                    $"对话-{input.SessionId[..Math.Min(8, input.SessionId.Length)]}");

                // The caller's dictionary is copied, so adding user_id and session_id never
                // changes it. Those two keys overwrite any entries of the same name the caller
                // passed.
                var mergedMetadata = metadata != null
                    ? new Dictionary<string, object>(metadata)
                    : new Dictionary<string, object>();
                mergedMetadata["user_id"] = input.UserId;
                mergedMetadata["session_id"] = input.SessionId;

                // Role 1 is the assistant code used by AppendMessageElement when it reads history
                // back.
                await postgreSQLService.AddConversationMessageAsync(
                    id: messageId,
                    conversationId: conversationId,
                    turnId: turnId,
                    role: 1,
                    content: aiResponse,
                    createdAt: DateTime.UtcNow,
                    metadata: mergedMetadata);
                // The return stops the reply from also being written through the memory storage
                // tool.
                return;
            }

            // This is the fallback when PostgreSQL is absent. If this tool is also missing, the
            // reply is not stored anywhere.
            var storageTool = services.GetService<Sydario.Memory.Tools.MemoryStorageTool>();
            if (storageTool == null) return;

            // 构建存储数据
            var chatData = new Dictionary<string, object>
            {
                ["user_id"] = input.UserId,
                ["session_id"] = input.SessionId,
                ["content"] = aiResponse,
                ["type"] = "ai_response",
                ["importance"] = "medium",
                ["metadata"] = new Dictionary<string, object>
                {
                    ["turn_id"] = turnId.ToString()
                }
            };

            // 调用存储工具存储对话
            await storageTool.ExecuteAsync(input, chatData, default);
        }
        catch (Exception)
        {
            // 存储失败不应阻塞主流程，静默处理
        }
    }

    /// <summary>
    /// 滚动到聊天底部
    /// </summary>
    private void ScrollToBottom()
    {
        ChatScrollViewer.ScrollToEnd();
    }

    private async System.Threading.Tasks.Task LoadConversationHistoryAsync()
    {
        // This re-entry guard is shared with LoadOlderMessagesAsync, so a first load and a page
        // load never run at the same time.
        if (_isHistoryLoading)
        {
            StartupLogger.LogInfo("历史对话加载进行中，忽略重复请求");
            return;
        }

        _isHistoryLoading = true;
        // The button is refreshed now so it is disabled while _isHistoryLoading is true.
        UpdateLoadMoreHistoryButtonVisibility();

        try
        {
            var services = ((App)System.Windows.Application.Current).Services;

            // 从配置读取历史对话加载参数
            var config = services.GetService<IConfiguration>();
            var historySection = config?.GetSection("ConversationHistory");
            // A missing or unparsable value counts as enabled. "false" gives TryParse true and
            // enabled false, so the result is false. "abc" makes TryParse fail, so the result is
            // true. AutoLoadOnStartup follows the same rule.
            var isEnabled = !bool.TryParse(historySection?["Enabled"], out var enabled) || enabled;
            var autoLoad = !bool.TryParse(historySection?["AutoLoadOnStartup"], out var autoLoadVal) || autoLoadVal;
            var maxMessagesToLoad = int.TryParse(historySection?["MaxMessagesToLoad"], out var max) ? max : 50;
            var loadTimeoutSeconds = int.TryParse(historySection?["LoadTimeoutSeconds"], out var timeout) ? timeout : 10;
            // PageSize defaults to MaxMessagesToLoad. If the first count is configured as 30,
            // later pages also hold 30 unless PageSize is set.
            var pageSize = int.TryParse(historySection?["PageSize"], out var ps) ? ps : maxMessagesToLoad;

            // Every value is clamped to at least 1, so a zero or negative setting cannot ask for
            // an empty page or a zero timeout. These fields are set before the enabled check, so
            // later paging still uses them.
            _historyInitialLoadCount = Math.Max(1, maxMessagesToLoad);
            _historyPageSize = Math.Max(1, pageSize);
            _historyLoadTimeoutSeconds = Math.Max(1, loadTimeoutSeconds);

            // An early return still runs the finally block, which clears the flag and hides the
            // indicator.
            if (!isEnabled || !autoLoad)
            {
                StartupLogger.LogInfo("历史对话自动加载已禁用");
                return;
            }

            // 显示加载动画
            ShowLoadingIndicator("正在加载历史对话...");

            // 获取 PostgreSQL 服务
            var postgreSQLService = services.GetService<IPostgreSQLService>();

            if (postgreSQLService == null)
            {
                StartupLogger.LogInfo("PostgreSQL服务未可用，跳过历史对话加载");
                return;
            }

            // History is keyed by the session id read as a GUID, the same mapping
            // StoreAssistantMessageAsync uses when writing.
            if (!Guid.TryParse(_sessionId, out var sessionConversationId))
            {
                StartupLogger.LogInfo("会话ID格式不正确，跳过历史对话加载: {0}", _sessionId);
                return;
            }

            // The cached id lets LoadOlderMessagesAsync page the same conversation later without
            // parsing the session id again.
            _conversationIdCache = sessionConversationId;

            // 使用超时取消令牌
            using var cts = new System.Threading.CancellationTokenSource(
                TimeSpan.FromSeconds(_historyLoadTimeoutSeconds));

            // 查询额外一条用于判断是否存在更多历史消息
            var messagesResult = await postgreSQLService.GetConversationMessagesAsync(
                sessionConversationId,
                limit: _historyInitialLoadCount + 1,
                cancellationToken: cts.Token);

            var messages = messagesResult.ToList();
            // The list is treated as oldest first. If the limit is 50 and 51 rows come back,
            // dropping 1 from the front removes the oldest row and keeps the newest 50, and more
            // history exists.
            var hadExtraRecord = messages.Count > _historyInitialLoadCount;
            _hasMoreHistory = hadExtraRecord;
            if (hadExtraRecord)
            {
                var dropCount = messages.Count - _historyInitialLoadCount;
                messages = messages.Skip(dropCount).ToList();
            }

            // The cursor is set from the rows actually shown, so the next page starts just before
            // the oldest one on screen. An empty result clears the cursor.
            UpdateHistoryCursor(messages);

            // 在UI线程渲染并滚动
            await Dispatcher.InvokeAsync(() =>
            {
                // Existing rows are cleared, and the last-render time is reset so time separators
                // start over for the reloaded list.
                ChatMessages.Children.Clear();
                _lastRenderedMessageTime = null;

                foreach (var msg in messages)
                {
                    AppendMessageElement(msg);
                }

                SyncRefreshButtonVisibility();
                UpdateLoadMoreHistoryButtonVisibility();
                ScrollToBottom();
            });

            StartupLogger.LogInfo(
                "历史对话加载完成，共显示 {0} 条消息，更多历史: {1}",
                messages.Count,
                _hasMoreHistory);
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "加载历史对话失败");
        }
        finally
        {
            // The flag is cleared before the button is refreshed, so the button can become enabled
            // again once loading ends.
            _isHistoryLoading = false;
            HideLoadingIndicator();
            UpdateLoadMoreHistoryButtonVisibility();
        }
    }

    private async Task LoadOlderMessagesAsync()
    {
        // Three guards follow: no overlapping load, nothing left to fetch, and a cursor that is
        // both present and complete. Any one of them returns before the busy state is set.
        if (_isHistoryLoading)
        {
            StartupLogger.LogInfo("历史对话加载进行中，忽略再次请求");
            return;
        }

        if (!_hasMoreHistory)
        {
            StartupLogger.LogInfo("没有更多历史消息需要加载");
            return;
        }

        // The cursor is empty when the first load found no messages or did not run, so paging
        // cannot start in those cases.
        if (!_conversationIdCache.HasValue || !_oldestMessageId.HasValue || !_oldestMessageCreatedAt.HasValue)
        {
            StartupLogger.LogInfo("历史消息游标不存在，无法加载更多");
            return;
        }

        _isHistoryLoading = true;
        // The busy state goes through the Dispatcher because this method may be called on a thread
        // other than the UI thread.
        await Dispatcher.InvokeAsync(() => SetLoadMoreHistoryBusy(isBusy: true, busyText: "正在加载..."));

        try
        {
            var services = ((App)System.Windows.Application.Current).Services;
            var postgreSQLService = services.GetService<IPostgreSQLService>();
            if (postgreSQLService == null)
            {
                StartupLogger.LogInfo("PostgreSQL服务未可用，无法加载更早历史");
                return;
            }

            // Older pages get at least 30 seconds even if the configured timeout is shorter. For
            // example, a setting of 10 gives 30 and a setting of 45 gives 45.
            using var cts = new System.Threading.CancellationTokenSource(
                TimeSpan.FromSeconds(Math.Max(_historyLoadTimeoutSeconds, 30)));

            // One extra row is requested, as in the first load, so a full page can be told apart
            // from the last page.
            var batchSize = _historyPageSize + 1;
            var pageResult = await postgreSQLService.GetConversationMessagesPageAsync(
                conversationId: _conversationIdCache.Value,
                cursorCreatedAt: _oldestMessageCreatedAt.Value,
                cursorMessageId: _oldestMessageId.Value,
                limit: batchSize,
                cancellationToken: cts.Token);

            var pageMessages = pageResult.ToList();
            var hasAnotherPage = pageMessages.Count > _historyPageSize;
            if (hasAnotherPage)
            {
                var dropCount = pageMessages.Count - _historyPageSize;
                // The extra row is dropped from the front, the oldest end. It stays in the
                // database and becomes the start of the next page.
                pageMessages = pageMessages.Skip(dropCount).ToList();
            }

            _hasMoreHistory = hasAnotherPage;

            if (pageMessages.Count == 0)
            {
                // An empty page ends paging even if the flag above was set. This keeps the button
                // from offering a fetch that returns nothing.
                _hasMoreHistory = false;
                StartupLogger.LogInfo("未获取到更多历史消息");
                return;
            }

            // The cursor moves to the oldest row of this page, so each click continues further
            // back.
            UpdateHistoryCursor(pageMessages);

            await Dispatcher.InvokeAsync(() =>
            {
                InsertHistoricalMessages(pageMessages);
                SyncRefreshButtonVisibility();
                UpdateLoadMoreHistoryButtonVisibility();
            });

            StartupLogger.LogInfo(
                "加载更早历史消息完成，本次新增 {0} 条，更多历史: {1}",
                pageMessages.Count,
                _hasMoreHistory);
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "加载更早历史消息失败");
        }
        finally
        {
            _isHistoryLoading = false;
            // The busy label is reset here, and the button's enabled state is worked out again
            // from the flags, which have just been cleared.
            await Dispatcher.InvokeAsync(() => SetLoadMoreHistoryBusy(isBusy: false));
        }
    }

    private void AppendMessageElement(MessageInfo message)
    {
        // Rows marked as hidden are skipped before any parsing, so they never reach the chat.
        if (IsSupersededMessage(message.MetadataJson))
        {
            return;
        }

        var references = TryParseReferencesFromMetadata(message.MetadataJson);
        var knowledgeCitations = TryParseKnowledgeCitationsFromMetadata(message.MetadataJson);

        // role: 0=user, 1=assistant, 2=system, 3=tool
        if (message.Role == 0)
        {
            // 用户消息
            var parsedParts = MessagePartsSerializer.TryParse(message.MetadataJson, out var dtos);
            // Attachments and knowledge citations are passed only for user bubbles. The assistant
            // branch below takes neither.
            var attachments = MessagePartsSerializer.TryParseReferencedFilesFromMetadata(message.MetadataJson)
                .Select(a => new ChatAttachmentItem
                {
                    Id = a.Id,
                    FilePath = a.FilePath,
                    FileName = a.FileName,
                    Extension = a.Extension
                })
                .ToList();
            // A user message that includes voice may show only its typed supplement, or nothing,
            // instead of the full stored content.
            var displayText = DeriveHistoryUserDisplayText(message.Content, dtos);
            AddUserMessage(
                displayText,
                messageId: message.Id,
                turnId: message.TurnId,
                createdAt: message.CreatedAt,
                references: references,
                attachments: attachments,
                knowledgeCitations: knowledgeCitations,
                parts: dtos,
                fromHistory: true);
        }
        else if (message.Role == 1)
        {
            // AI消息
            var (routingOutput, userInputForTurn, isRefreshRevision) = TryParseHabitUiFieldsFromMetadata(message.MetadataJson);
            // Only roles 0 and 1 produce bubbles. System (2) and tool (3) rows are read in but
            // render nothing.
            var parsedParts = MessagePartsSerializer.TryParse(message.MetadataJson, out var dtos);
            AddAIMessage(
                message.Content,
                turnId: message.TurnId,
                routingOutputJson: routingOutput,
                userInput: userInputForTurn,
                messageId: message.Id,
                createdAt: message.CreatedAt,
                references: references,
                isRefreshRevision: isRefreshRevision,
                fromHistory: true,
                parts: dtos);
        }
    }

    /// <summary>
    /// 历史用户气泡主文案：含语音片段时优先取“用户补充：”之后的文字，纯转写内容则不重复显示。
    /// </summary>
    private static string DeriveHistoryUserDisplayText(string content, IReadOnlyList<MessagePartDto>? parts)
    {
        // Blank content is returned unchanged, with null turned into an empty string. Content
        // without an audio part is also returned as is.
        if (string.IsNullOrWhiteSpace(content)) return content ?? "";
        if (parts == null || parts.Count == 0 || !parts.Any(p => p.Kind == MessagePartKind.Audio))
            return content;

        const string prefix = "用户补充：";
        // LastIndexOf takes the text after the final marker. For example, "语音内容…用户补充：帮我总结" gives
        // "帮我总结", while a marker followed only by spaces falls through to the checks below.
        var idx = content.LastIndexOf(prefix, StringComparison.Ordinal);
        if (idx >= 0)
        {
            var tail = content[(idx + prefix.Length)..].Trim();
            if (!string.IsNullOrWhiteSpace(tail))
                return tail;
        }

        var transcripts = parts
            .Where(p => p.Kind == MessagePartKind.Audio && !string.IsNullOrWhiteSpace(p.Transcript))
            .Select(p => p.Transcript!)
            .ToList();
        if (transcripts.Count > 0)
        {
            var joined = string.Join("\n", transcripts);
            // The text is shown as an empty string when it exactly equals the audio transcripts
            // joined by newlines, or when it starts with "语音". In both cases the voice part
            // already displays it.
            if (string.Equals(content.Trim(), joined.Trim(), StringComparison.Ordinal)
                || content.Trim().StartsWith("语音", StringComparison.Ordinal))
                return "";
        }

        return content;
    }

    private void InsertHistoricalMessages(IEnumerable<MessageInfo> messages)
    {
        // The offset and extent are saved before inserting, so the view can be shifted by exactly
        // the height added above it.
        var previousOffset = ChatScrollViewer.VerticalOffset;
        var previousExtentHeight = ChatScrollViewer.ExtentHeight;

        // insertIndex walks forward from 0, so messages given oldest first keep their order at the
        // top of the list, above the existing rows.
        var insertIndex = 0;
        DateTime? prevRowAnchor = null;
        DateTime? lastInsertedBubbleTime = null;

        foreach (var message in messages)
        {
            // These filters match AppendMessageElement: only user and assistant rows that are not
            // hidden are inserted.
            if (message.Role is not (0 or 1)
                || IsSupersededMessage(message.MetadataJson))
            {
                continue;
            }

            var localTime = ChatTimeDisplay.ToLocal(message.CreatedAt);

            // The separator is based on the previous inserted row. Whether the first row gets one
            // depends on how ShouldShowSeparator handles a null anchor.
            if (ChatTimeDisplay.ShouldShowSeparator(prevRowAnchor, localTime))
            {
                ChatMessages.Children.Insert(insertIndex++, CreateTimeHintElement(localTime));
            }

            var historyRow = BuildHistoryMessageRow(message, localTime);
            ChatMessages.Children.Insert(insertIndex++, historyRow);

            prevRowAnchor = localTime;
            lastInsertedBubbleTime = localTime;
        }

        // This boundary step runs only if at least one bubble was inserted. It fixes the separator
        // between the new block and the first older bubble already on screen.
        if (lastInsertedBubbleTime.HasValue)
        {
            ReconcileTimeHintAtBoundary(insertIndex, lastInsertedBubbleTime.Value);
        }

        // If nothing was inserted, layout and scrolling are left alone.
        if (insertIndex <= 0)
        {
            return;
        }

        // UpdateLayout forces a measure now so ExtentHeight includes the new rows. Without it the
        // delta would read as 0.
        ChatScrollViewer.UpdateLayout();
        var extentDelta = ChatScrollViewer.ExtentHeight - previousExtentHeight;
        if (extentDelta > 0)
        {
            // The view shifts by the added height so the same content stays on screen. With an
            // offset of 0 and an extent that grows from 1000 to 1600, it scrolls to 600.
            ChatScrollViewer.ScrollToVerticalOffset(previousOffset + extentDelta);
        }
    }

    /// <summary>
    /// Builds one history row directly, without going through AddUserMessage or AddAIMessage, so it
    /// can be inserted at any index. The row carries the same metadata that AppendMessageElement
    /// passes in.
    /// </summary>
    private FrameworkElement BuildHistoryMessageRow(
        MessageInfo message,
        DateTime localTime)
    {
        var isUserMessage = message.Role == 0;
        var references = TryParseReferencesFromMetadata(message.MetadataJson);
        // Knowledge citations and attachments are parsed only for user messages. Assistant rows
        // get empty collections.
        var knowledgeCitations = isUserMessage
            ? TryParseKnowledgeCitationsFromMetadata(message.MetadataJson)
            : Array.Empty<(Guid KnowledgeId, string Title)>();
        var attachments = isUserMessage
            ? MessagePartsSerializer.TryParseReferencedFilesFromMetadata(message.MetadataJson)
                .Select(a => new ChatAttachmentItem
                {
                    Id = a.Id,
                    FilePath = a.FilePath,
                    FileName = a.FileName,
                    Extension = a.Extension
                })
                .ToList()
            : new List<ChatAttachmentItem>();

        MessagePartsSerializer.TryParse(message.MetadataJson, out var dtos);

        var content = isUserMessage
            ? DeriveHistoryUserDisplayText(message.Content, dtos)
            : AssistantTextSanitizer.StripLeakedStyleMarkers(message.Content);

        var (routingOutput, userInputForTurn, isRefreshRevision) = TryParseHabitUiFieldsFromMetadata(message.MetadataJson);

        var meta = new ChatBubbleMeta
        {
            MessageId = message.Id,
            TurnId = message.TurnId,
            LocalTime = localTime,
            Content = content,
            IsUser = isUserMessage,
            AllowActions = true,
            References = isUserMessage
                ? references
                : AssistantMessageReferenceResolver.Resolve(references, null),
            Attachments = attachments,
            KnowledgeCitations = knowledgeCitations,
            Parts = dtos,
            RoutingOutputJson = routingOutput,
            UserInputForTurn = userInputForTurn,
            IsRefreshRevision = isRefreshRevision
        };

        var bubbleElement = isUserMessage
            ? CreateUserMessageElement(content, dtos)
            : CreateAIMessageElement(
                content,
                turnId: message.TurnId,
                routingOutputJson: routingOutput,
                userInput: userInputForTurn, isRefreshRevision: isRefreshRevision,
                enableFeedbackActions: false,
                parts: dtos);

        return WrapBubbleWithActions(bubbleElement, meta);
    }

    private static bool IsSupersededMessage(string? metadataJson)
    {
        // Empty metadata means the message is visible.
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return false;
        }

        try
        {
            using var metadataDoc = JsonDocument.Parse(metadataJson);
            var root = metadataDoc.RootElement;

            // 兼容当前两种标记方式
            if (root.TryGetProperty("is_superseded", out var supersededElement))
            {
                if (supersededElement.ValueKind == JsonValueKind.True)
                {
                    return true;
                }

                if (supersededElement.ValueKind == JsonValueKind.String &&
                    bool.TryParse(supersededElement.GetString(), out var strFlag) &&
                    strFlag)
                {
                    return true;
                }
            }

            if (root.TryGetProperty("visibility", out var visibilityElement) &&
                visibilityElement.ValueKind == JsonValueKind.String)
            {
                // visibility is trimmed and lower-cased before the check, so " Hidden " and
                // "DEBUG" both hide the message.
                var visibility = visibilityElement.GetString()?.Trim().ToLowerInvariant();
                if (visibility == "hidden" || visibility == "debug")
                {
                    return true;
                }
            }

            // Only a literal JSON false in is_visible hides a message. The string "false" does
            // not.
            if (root.TryGetProperty("is_visible", out var visibleElement) &&
                visibleElement.ValueKind == JsonValueKind.False)
            {
                return true;
            }
        }
        catch
        {
            // ignore parse errors
        }

        // Malformed JSON, or a root that is not an object (which makes TryGetProperty throw), is
        // treated as visible.
        return false;
    }

    /// <summary>metadata_json 中的习惯 UI 三元组（字段名 snake_case）。</summary>
    private static (string? routingOutput, string? userInputForTurn, bool isRefreshRevision) TryParseHabitUiFieldsFromMetadata(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return (null, null, false);
        }

        try
        {
            using var metadataDoc = JsonDocument.Parse(metadataJson);
            var root = metadataDoc.RootElement;
            string? routingOutput = null;
            if (root.TryGetProperty("routing_output", out var roEl))
            {
                // A string value is unwrapped. Any other kind, such as an object, is returned as
                // its raw JSON text, and a JSON null becomes the text "null".
                routingOutput = roEl.ValueKind == JsonValueKind.String ? roEl.GetString() : roEl.GetRawText();
            }

            string? userInputForTurn = null;
            if (root.TryGetProperty("user_input_for_turn", out var userInputEl) && userInputEl.ValueKind == JsonValueKind.String)
            {
                userInputForTurn = userInputEl.GetString();
            }

            // is_refresh_revision is true only for JSON true or a string that parses to true. A
            // missing field or any other value gives false.
            var isRefreshRevision = root.TryGetProperty("is_refresh_revision", out var refEl)
                && (refEl.ValueKind == JsonValueKind.True
                    || (refEl.ValueKind == JsonValueKind.String
                        && bool.TryParse(refEl.GetString(), out var parsedRef) && parsedRef));
            return (routingOutput, userInputForTurn, isRefreshRevision);
        }
        catch
        {
            // On a parse error, all three fields fall back to their defaults.
            return (null, null, false);
        }
    }

    private void ReconcileTimeHintAtBoundary(int indexAfterInserted, DateTime lastInsertedBubbleTime)
    {
        // The time hints directly after the inserted block are removed first. This includes the
        // old top separator, which may no longer fit its new neighbour.
        while (indexAfterInserted < ChatMessages.Children.Count
            && IsTimeHintElement(ChatMessages.Children[indexAfterInserted]))
        {
            ChatMessages.Children.RemoveAt(indexAfterInserted);
        }

        DateTime? nextBubbleTime = null;
        // This scans forward to the first element that carries a message time, skipping elements
        // that have none.
        for (var i = indexAfterInserted; i < ChatMessages.Children.Count; i++)
        {
            nextBubbleTime = TryGetStampedMessageTime(ChatMessages.Children[i]);
            if (nextBubbleTime.HasValue)
            {
                break;
            }
        }

        // If no stamped bubble follows, the inserted block is now the end of the list, so no
        // separator is needed at the boundary.
        if (!nextBubbleTime.HasValue)
        {
            return;
        }

        if (ChatTimeDisplay.ShouldShowSeparator(lastInsertedBubbleTime, nextBubbleTime.Value))
        {
            // The new separator uses the time of the following bubble, because it labels the rows
            // below it.
            ChatMessages.Children.Insert(
                indexAfterInserted,
                CreateTimeHintElement(nextBubbleTime.Value));
        }
    }

    private void UpdateLoadMoreHistoryButtonVisibility()
    {
        if (LoadMoreHistoryButton == null)
        {
            return;
        }

        // The button is shown whenever older history exists, but it is clickable only when no load
        // is running.
        LoadMoreHistoryButton.Visibility = _hasMoreHistory
            ? Visibility.Visible
            : Visibility.Collapsed;
        LoadMoreHistoryButton.IsEnabled = _hasMoreHistory && !_isHistoryLoading;
    }

    /// <summary>
    /// The list must be ordered oldest first, because index 0 becomes the paging cursor.
    /// </summary>
    private void UpdateHistoryCursor(IReadOnlyList<MessageInfo> orderedMessages)
    {
        if (orderedMessages.Count > 0)
        {
            var oldestMessage = orderedMessages[0];
            _oldestMessageId = oldestMessage.Id;
            var oldestCreatedAt = oldestMessage.CreatedAt;
            // The cursor time is normalised to UTC. A Local value is converted, and an Unspecified
            // value is assumed to already be UTC and only relabelled.
            _oldestMessageCreatedAt = oldestCreatedAt.Kind switch
            {
                DateTimeKind.Utc => oldestCreatedAt,
                DateTimeKind.Local => oldestCreatedAt.ToUniversalTime(),
                _ => DateTime.SpecifyKind(oldestCreatedAt, DateTimeKind.Utc)
            };
            return;
        }

        // An empty list clears both cursor fields. LoadOlderMessagesAsync then refuses to page
        // until a new load sets them again.
        _oldestMessageId = null;
        _oldestMessageCreatedAt = null;
    }

    private void SetLoadMoreHistoryBusy(bool isBusy, string? busyText = null)
    {
        if (LoadMoreHistoryButton == null)
        {
            return;
        }

        if (isBusy)
        {
            // While busy, the button is disabled directly, whatever the history flags say.
            LoadMoreHistoryButton.Content = busyText ?? "正在加载...";
            LoadMoreHistoryButton.IsEnabled = false;
            return;
        }

        LoadMoreHistoryButton.Content = "加载更多历史";
        // After the label is restored, visibility and enabled state come from _hasMoreHistory and
        // _isHistoryLoading, so callers must clear the loading flag first.
        UpdateLoadMoreHistoryButtonVisibility();
    }
}
