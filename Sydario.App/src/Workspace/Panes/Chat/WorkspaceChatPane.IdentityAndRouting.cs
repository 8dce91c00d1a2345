/*
 * Handles two jobs in the chat pane: confirming identity renames, and running one routed or
 * proactive assistant turn. A rename proposal becomes an inline card. Its confirm button saves the
 * new agent name or user address through the identity service, then rewrites the tagged name
 * labels already shown in the chat; cancel only swaps the card for a note. While routing runs,
 * intermediate feedback fills a thinking area beside a placeholder row, keeping one phase line
 * apart from at most three recent tool hints. Both turn methods follow the orchestrator's intent
 * lifecycle: wait for the presentation turn, show and store the message, then mark the intent
 * presented and complete it.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.IO.Compression;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Core.Models;
using InputType = Sydario.IntelligentRouting.Core.Models.InputType;
using Sydario.IntelligentRouting.Memory;
using Sydario.IntelligentRouting.Orchestration;
using Sydario.IntelligentRouting.Proactive;
using Sydario.IntelligentRouting.Profile;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Tools;
using Sydario.App.Utils;
using NAudio.Wave;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sydario.Memory.Models;

namespace Sydario.App.Workspace.Panes.Chat;

/// <summary>
/// Workspace 聊天面板
/// </summary>
public partial class WorkspaceChatPane : UserControl
{
    #region 身份确认：改名提议卡片（非自动注入，须用户确认）

    /// <summary>构建「要不要改名」确认卡。确认后调用身份服务，取消则保留原文。</summary>
    private UIElement BuildIdentityConfirmPanel(StackPanel parentPanel, IdentityRenameProposal proposal)
    {
        // Both click handlers capture the card, so either one removes exactly this card from
        // parentPanel.
        var box = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(227, 242, 253)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(144, 202, 249)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 10, 0, 0)
        };

        var stack = new StackPanel();
        var questionText = new TextBlock
        {
            Text = proposal.ConfirmQuestion,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal };
        var confirmBtn = new Button
        {
            Content = "确认修改",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromRgb(25, 118, 210)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        var cancelBtn = new Button
        {
            Content = "保持原样",
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = Cursors.Hand
        };

        confirmBtn.Click += async (_, _) =>
        {
            // Both buttons are disabled before the await, so a second click cannot start a second
            // rename while the first is still saving. They are never re-enabled, because the card
            // is removed right after.
            confirmBtn.IsEnabled = false;
            cancelBtn.IsEnabled = false;
            // ApplyIdentityRenameAsync reports failure as false instead of throwing, so the
            // handler always reaches the result text below.
            var ok = await ApplyIdentityRenameAsync(proposal);
            parentPanel.Children.Remove(box);
            // The result text picks one of three messages: agent renamed, user address changed, or
            // a failure hint that points to the role settings page. For example, a successful
            // RenameAgent proposal shows its NewValue in green inside the agent-name sentence.
            var result = new TextBlock
            {
                Text = ok
                    ? proposal.Kind == IdentityRenameKind.RenameAgent
                        ? $"已确认：我现在叫「{proposal.NewValue}」。"
                        : $"已确认：以后用「{proposal.NewValue}」称呼你。"
                    : "修改失败，请稍后在设置 → 角色配置中重试。",
                FontSize = 12,
                Foreground = ok ? new SolidColorBrush(Color.FromRgb(46, 125, 50)) : Brushes.IndianRed,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            parentPanel.Children.Add(result);
            if (ok)
            {
                // Labels are refreshed only on success, because on failure the stored identity has
                // not changed.
                RefreshIdentityDisplayLabels();
            }
        };

        // Cancel saves nothing. It only replaces the card with a grey acknowledgment line in the
        // same parent panel.
        cancelBtn.Click += (_, _) =>
        {
            parentPanel.Children.Remove(box);
            parentPanel.Children.Add(new TextBlock
            {
                Text = "好的，保持原样。",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                Margin = new Thickness(0, 8, 0, 0)
            });
        };

        btnRow.Children.Add(confirmBtn);
        btnRow.Children.Add(cancelBtn);
        stack.Children.Add(questionText);
        stack.Children.Add(btnRow);
        box.Child = stack;
        return box;
    }

    /// <summary>确认后持久化身份变更，并刷新本窗口内已显示的身份标注。</summary>
    private async Task<bool> ApplyIdentityRenameAsync(IdentityRenameProposal proposal)
    {
        try
        {
            // If there is no App instance or no registered identity service, the method returns
            // false. The caller therefore treats a missing service the same as a failed save.
            var app = Application.Current as App;
            if (app == null)
            {
                return false;
            }

            var identityService = app.Services.GetService<IAgentIdentityService>();
            if (identityService == null)
            {
                return false;
            }

            var userId = GetCurrentUserId();
            // Kind chooses which identity setter receives NewValue. Any kind other than
            // RenameAgent is treated as a change to the user address.
            if (proposal.Kind == IdentityRenameKind.RenameAgent)
            {
                await identityService.SetAgentNameAsync(userId, proposal.NewValue);
            }
            else
            {
                await identityService.SetUserAddressAsync(userId, proposal.NewValue);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from the service are logged and turned into false, so the confirm handler
            // can still show its failure message.
            StartupLogger.LogError(ex, "应用身份改名失败");
            return false;
        }
    }

    /// <summary>刷新界面上已展示的身份名标签（用于确认后即时更新）</summary>
    public void RefreshIdentityDisplayLabels()
    {
        // The returned task is discarded, so callers return at once and do not wait for the labels
        // to update.
        _ = RefreshIdentityDisplayLabelsAsync();
    }

    private async Task RefreshIdentityDisplayLabelsAsync()
    {
        try
        {
            // The stored identity is fetched first to update the cached _displayAgentName and
            // _displayUserAddress. If the service is missing or throws, the cached values stay as
            // they were and the relabel pass below still runs with them.
            var app = Application.Current as App;
            if (app != null)
            {
                var identityService = app.Services.GetService<IAgentIdentityService>();
                if (identityService != null)
                {
                    var (agentName, userAddress) = await identityService.GetIdentityAsync(GetCurrentUserId());
                    _displayAgentName = agentName;
                    _displayUserAddress = userAddress;
                }
            }
        }
        catch { }

        // The relabel pass goes through the dispatcher, so the element updates run on the UI
        // thread no matter where the awaits above resumed.
        await Dispatcher.InvokeAsync(() =>
        {
            foreach (var child in ChatMessages.Children)
            {
                // A chat row is either a Border or a Panel that wraps one. For a Panel, the first
                // Border child is taken as the bubble, and later Borders in that row are not
                // searched.
                Border? border = child as Border;
                Panel? panel = child as Panel;
                if (panel != null)
                {
                    foreach (var inner in panel.Children)
                    {
                        if (inner is Border b)
                        {
                            border = b;
                            break;
                        }
                    }
                }

                // Only the bubble's direct child panel is inspected, so a label is found only when
                // it is an immediate TextBlock child of that panel.
                var contentPanel = (border?.Child as Panel);
                if (contentPanel == null)
                {
                    continue;
                }

                foreach (var item in contentPanel.Children)
                {
                    // Labels are found by their Tag string rather than by reference. This lets
                    // older messages be updated without the pane keeping a handle to each label.
                    if (item is TextBlock tb && tb.Tag is string tag)
                    {
                        if (tag == "identityAgentLabel")
                        {
                            tb.Text = _displayAgentName;
                        }
                        else if (tag == "identityUserLabel")
                        {
                            tb.Text = _displayUserAddress;
                        }
                    }
                }
            }
        });
    }

    #endregion

    #region 中间反馈 + 等待气泡

    private void ShowIntermediateFeedback(string feedback)
    {
        // Blank feedback is dropped before any UI is created.
        if (string.IsNullOrWhiteSpace(feedback))
            return;

        // If the placeholder row is absent or has been removed from the chat,
        // ShowThinkingPlaceholder is called. Otherwise only the tool-chain panel is ensured.
        if (_thinkingPlaceholderRow == null ||
            !ChatMessages.Children.Contains(_thinkingPlaceholderRow))
        {
            ShowThinkingPlaceholder();
        }
        else
        {
            EnsureThinkingToolChainPanel();
        }

        var trimmed = feedback.Trim();
        // Three exact texts, plus anything starting with 深度思考, count as phase updates and
        // overwrite the single phase line. Every other message is treated as a tool hint and
        // appended to the rolling list.
        var isPhase =
            trimmed == "正在分析你的问题…" ||
            trimmed == "正在整理对话上下文…" ||
            trimmed == "正在根据已有信息整理回复…" ||
            trimmed.StartsWith("深度思考", StringComparison.Ordinal);

        if (isPhase)
        {
            // If the phase text block does not exist yet, the phase update is discarded.
            if (_thinkingPhaseText != null)
            {
                _thinkingPhaseText.Text = trimmed;
                _thinkingPhaseText.Visibility = Visibility.Visible;
            }
        }
        else
        {
            _thinkingToolHints.Add(trimmed);
            // The hint list is capped at three by dropping the oldest entry. Adding d to [a, b, c]
            // leaves [b, c, d].
            while (_thinkingToolHints.Count > 3)
                _thinkingToolHints.RemoveAt(0);
            RefreshThinkingToolHintLines();
        }

        // The tool-chain border starts collapsed and is revealed by the first feedback of either
        // kind.
        if (_thinkingToolChainBorder != null)
            _thinkingToolChainBorder.Visibility = Visibility.Visible;

        ScrollToBottom();
    }

    private void EnsureThinkingToolChainPanel()
    {
        // Returns early when the border exists and is still in the chat, so repeated feedback
        // reuses the same panel.
        if (_thinkingToolChainBorder != null &&
            ChatMessages.Children.Contains(_thinkingToolChainBorder))
            return;

        // When the border was removed from the chat or never built, fresh elements replace the old
        // fields. Writes then go to the new elements, not to ones left over from an earlier turn.
        _thinkingPhaseText = new TextBlock
        {
            FontSize = 11,
            FontStyle = FontStyles.Italic,
            Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 154)),
            Margin = new Thickness(0, 0, 0, 2),
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };
        _thinkingToolLinesPanel = new StackPanel();
        var contentPanel = new StackPanel();
        contentPanel.Children.Add(_thinkingPhaseText);
        contentPanel.Children.Add(_thinkingToolLinesPanel);

        _thinkingToolChainBorder = new Border
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(12, 0, 56, 6),
            Padding = new Thickness(4, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = contentPanel,
            Visibility = Visibility.Collapsed
        };

        // The border goes directly below the placeholder row when that row is present, otherwise
        // at the end of the chat.
        if (_thinkingPlaceholderRow != null && ChatMessages.Children.Contains(_thinkingPlaceholderRow))
        {
            var idx = ChatMessages.Children.IndexOf(_thinkingPlaceholderRow);
            ChatMessages.Children.Insert(idx + 1, _thinkingToolChainBorder);
        }
        else
        {
            ChatMessages.Children.Add(_thinkingToolChainBorder);
        }

        // Re-rendering here puts hints already collected in _thinkingToolHints into the newly
        // built lines panel.
        RefreshThinkingToolHintLines();
    }

    private void RefreshThinkingToolHintLines()
    {
        if (_thinkingToolLinesPanel == null)
            return;
        // The panel is rebuilt from scratch on each call, so the lines shown always match the
        // current hint list.
        _thinkingToolLinesPanel.Children.Clear();
        foreach (var h in _thinkingToolHints)
        {
            _thinkingToolLinesPanel.Children.Add(new TextBlock
            {
                Text = $"· {h}",
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
                Margin = new Thickness(0, 1, 0, 1),
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    private void ClearThinkingUi()
    {
        // Removes both thinking elements and resets every related field and the hint list, so the
        // next ShowIntermediateFeedback starts from an empty state.
        if (_thinkingToolChainBorder != null)
        {
            ChatMessages.Children.Remove(_thinkingToolChainBorder);
            _thinkingToolChainBorder = null;
        }

        if (_thinkingPlaceholderRow != null)
        {
            ChatMessages.Children.Remove(_thinkingPlaceholderRow);
            _thinkingPlaceholderRow = null;
        }

        _thinkingPhaseText = null;
        _thinkingToolLinesPanel = null;
        _thinkingToolHints.Clear();
    }

    private void ShowFeedbackToast(string message, bool isError = false, UIElement? anchorMessage = null)
    {
        // A toast is the non-thinking form of a chat notice: green for success, red-tinted for
        // errors.
        ShowChatNotice(message, isThinking: false, isError: isError, anchorMessage: anchorMessage);
    }

    private void ShowChatNotice(
        string message,
        bool isThinking,
        bool isError = false,
        UIElement? anchorMessage = null)
    {
        // When both flags are set, error takes precedence over thinking for background, prefix and
        // text colour alike.
        var bgColor = isError
            ? new SolidColorBrush(Color.FromRgb(255, 235, 235))
            : isThinking
                ? new SolidColorBrush(Color.FromRgb(240, 240, 240))
                : new SolidColorBrush(Color.FromRgb(232, 245, 233));

        var feedbackBorder = new Border
        {
            Background = bgColor,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 5, 40, 5),
            Opacity = isThinking ? 0.7 : 1.0,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var prefix = isError ? "⚠️ " : isThinking ? "💭 " : "✅ ";
        var content = new TextBlock
        {
            Text = prefix + message,
            FontStyle = isThinking ? FontStyles.Italic : FontStyles.Normal,
            Foreground = isError ? Brushes.DarkRed :
                        isThinking ? Brushes.Gray :
                        new SolidColorBrush(Color.FromRgb(27, 94, 32)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };

        feedbackBorder.Child = content;

        // Placement order: right after anchorMessage when it is found in the chat; otherwise just
        // above the thinking placeholder row, so the notice sits ahead of the pending reply;
        // otherwise at the end.
        var insertIndex = -1;
        if (anchorMessage != null)
        {
            // IndexOf returns -1 when the anchor is not a child of the chat, and the code then
            // falls through to the other placements.
            insertIndex = ChatMessages.Children.IndexOf(anchorMessage);
        }

        if (insertIndex >= 0)
        {
            ChatMessages.Children.Insert(insertIndex + 1, feedbackBorder);
        }
        else if (_thinkingPlaceholderRow != null &&
                 ChatMessages.Children.Contains(_thinkingPlaceholderRow))
        {
            var idx = ChatMessages.Children.IndexOf(_thinkingPlaceholderRow);
            ChatMessages.Children.Insert(idx, feedbackBorder);
            // Thinking notices never scroll the chat. Only non-thinking notices placed by the last
            // two branches call ScrollToBottom; the anchored branch never does.
            if (!isThinking)
            {
                ScrollToBottom();
            }
        }
        else
        {
            ChatMessages.Children.Add(feedbackBorder);
            if (!isThinking)
            {
                ScrollToBottom();
            }
        }

        // After 3 seconds for thinking notices, or 8 for others, the notice is dimmed, not
        // removed. The continuation runs off the UI thread, so it goes through Dispatcher.Invoke,
        // and a notice whose Parent is null is left alone.
        Task.Delay(isThinking ? 3000 : 8000).ContinueWith(_ =>
        {
            Dispatcher.Invoke(() =>
            {
                if (feedbackBorder.Parent != null)
                {
                    feedbackBorder.Opacity = isThinking ? 0.3 : 0.85;
                }
            });
        });
    }

    private async Task RouteAndRespondAsync(
        string userMessage,
        Guid userMessageId,
        Guid turnId,
        UserInput input,
        DialogueIntent intent,
        DialogueOrchestrator orchestrator,
        string sessionKey,
        IReadOnlyList<Guid> referencedIds,
        IReadOnlyList<MessageReferenceItem>? referencedItems = null,
        bool isRefreshRevision = false,
        Guid? preferredAssistantMessageId = null)
    {
        // completed records whether CompleteIntent(success: true) has already run. The catch
        // blocks check it so they do not complete the same intent again as failed.
        var completed = false;
        try
        {
            // The hint list is cleared before the placeholder appears, so hints from an earlier
            // turn do not show in this one.
            await Dispatcher.InvokeAsync(() =>
            {
                _thinkingToolHints.Clear();
                ShowThinkingPlaceholder();
            });

            var app = (App)Application.Current;
            var intelligentRouter = app.Services.GetRequiredService<IIntelligentRouter>();

            // 本次 intent 只申请一次 compute slot。
            using var computeScope = await orchestrator.AcquireComputeAsync(intent, intent.Cts.Token);
            // The mailbox is drained once the compute slot is held and is passed to the router as
            // its initial input. The using scope is disposed when the try block exits, on every
            // path.
            var initialMailbox = orchestrator.DrainMailbox(intent);

            // Progress bubbles from the router are sent to the UI thread through the dispatcher,
            // because RouteAsync runs inside Task.Run.
            Func<string, Task> onProgressBubble = async (content) =>
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    ShowProgressBubble(content);
                });
            };

            // The intent token is passed to Task.Run. A cancellation seen there surfaces as
            // OperationCanceledException and takes the interrupted path below.
            var routingResult = await Task.Run(
                async () => await intelligentRouter.RouteAsync(
                    input,
                    initialMailbox: initialMailbox,
                    onProgressBubble: onProgressBubble,
                    onStage: null,
                    outcomeReporter: CreateBehaviorOutcomeReporter(input),
                    progressScope: BehaviorProgressScope.MainChat),
                intent.Cts.Token);

            if (!routingResult.IsSuccess)
            {
                // A failed routing result is turned into an exception, so it ends in the generic
                // error-bubble path.
                throw new InvalidOperationException(routingResult.ErrorMessage ?? "路由处理失败");
            }

            // The reply is presented only after the orchestrator grants this intent its
            // presentation turn. The same token can cancel this wait.
            await orchestrator.WaitForPresentationTurnAsync(intent, intent.Cts.Token);

            var finalContent = routingResult.EnhancedPrompt;
            // The thinking UI is cleared before the reply bubble is added, so the placeholder is
            // never shown next to the final answer.
            await Dispatcher.InvokeAsync(() => ClearThinkingUi());
            var content = AssistantTextSanitizer.StripLeakedStyleMarkers(finalContent);
            // Empty or junk text left after sanitizing is replaced by a fixed apology, so the
            // bubble and the stored record always have content.
            if (string.IsNullOrWhiteSpace(content) ||
                AssistantTextSanitizer.IsJunkBubbleText(content))
            {
                content = "抱歉，我遇到了一些问题，请稍后再试。";
            }

            var routingOutputJson = routingResult.RoutingDecisionJson;
            // When the router supplies no decision JSON, a minimal object is built. It uses
            // Source, or RecommendedModelTag when Source is null, for both the decision and the
            // presentation fields.
            if (string.IsNullOrWhiteSpace(routingOutputJson))
            {
                routingOutputJson = JsonSerializer.Serialize(new
                {
                    decision = routingResult.Source ?? routingResult.RecommendedModelTag,
                    confidence = routingResult.Decision.Confidence,
                    thinkingRounds = routingResult.ThinkingRounds,
                    presentation = routingResult.Source ?? routingResult.RecommendedModelTag
                });
            }
            routingOutputJson = EnrichRoutingFeedbackPayload(
                routingOutputJson,
                routingResult,
                referencedIds,
                intent);

            // A preferred id lets a refresh revision reuse a known message id; otherwise a new id
            // is generated. The same id is used for the UI bubble and the stored record.
            var assistantMessageId = preferredAssistantMessageId ?? Guid.NewGuid();
            var assistantRefs = AssistantMessageReferenceResolver.ForTriggeringUserMessage(
                userMessageId,
                userMessage);

            // 自动出图：路由若产出了图片文件则固定挂载为 image part（不依赖模型显式输出）。
            var imageParts = BuildGeneratedImageParts(routingResult.GeneratedImagePaths);

            // The bubble is added before the message is stored. If storing throws, the reply stays
            // visible, the generic catch adds an error bubble too, and the intent is completed as
            // failed.
            await Dispatcher.InvokeAsync(() =>
            {
                AddFinalAssistantReply(content, turnId, routingOutputJson, userMessage, routingResult,
                    assistantMessageId, assistantRefs, isRefreshRevision, imageParts);
            });

            // Metadata always carries kind, intent id, message kind, routing output and the user
            // text. Each optional key below is added only when its source is non-empty or its flag
            // is set.
            var assistantMetadata = new Dictionary<string, object?>
            {
                ["kind"] = "final",
                ["intent_id"] = intent.IntentId.ToString("N"),
                ["message_kind"] = DialogueMessageKind.FinalReply.ToString(),
                ["routing_output"] = routingOutputJson,
                ["user_input_for_turn"] = userMessage
            };
            if (imageParts.Count > 0)
            {
                MessagePartsSerializer.WriteToMetadata(assistantMetadata, imageParts);
            }
            // Refresh revisions get both the revision flag and skip_habit.
            if (isRefreshRevision)
            {
                assistantMetadata["is_refresh_revision"] = true;
                assistantMetadata["skip_habit"] = true;
            }
            if (referencedIds.Count > 0)
            {
                assistantMetadata["referenced_message_ids"] = referencedIds
                    .Select(id => id.ToString("N"))
                    .ToList();
            }
            if (assistantRefs.Count > 0)
            {
                assistantMetadata["referenced_messages"] = SerializeReferencedMessagesForMetadata(assistantRefs);
            }
            if (routingResult.BehaviorTrajectory != null)
            {
                assistantMetadata["behavior_trajectory"] = routingResult.BehaviorTrajectory;
            }
            if (intent.InjectedMessageIds.Count > 0)
            {
                assistantMetadata["injected_message_ids"] = intent.InjectedMessageIds
                    .Select(id => id.ToString("N"))
                    .ToList();
            }

            // The intent is marked presented and completed as successful only after the message
            // has been stored.
            await StoreAssistantMessageAsync(input, turnId, content, assistantMessageId, assistantMetadata);

            orchestrator.MarkPresented(sessionKey, intent.IntentId);
            orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: true);
            completed = true;

            if (routingResult.RequiresUserInput)
            {
                await Dispatcher.InvokeAsync(() => RefreshGrowthMetricsOnStatusBar());
            }
            else
            {
                await Dispatcher.InvokeAsync(() => RefreshGrowthMetricsOnStatusBar());
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the thinking UI and stores an interrupted record for the turn
            // under a new id, but adds no bubble to the chat.
            await Dispatcher.InvokeAsync(() => ClearThinkingUi());
            try
            {
                await StoreAssistantMessageAsync(
                    input,
                    turnId,
                    "已停止",
                    Guid.NewGuid(),
                    new Dictionary<string, object?>
                    {
                        ["kind"] = "interrupted",
                        ["intent_id"] = intent.IntentId.ToString("N"),
                        ["message_kind"] = DialogueMessageKind.Interrupted.ToString()
                    });
            }
            catch
            {
                // 中断路径回写失败不影响用户继续交互。
            }

            // If cancellation arrives after success was already recorded, for example during the
            // status-bar refresh, the intent is not completed a second time.
            if (!completed)
            {
                orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: false);
            }
        }
        catch (Exception ex)
        {
            // Other failures replace the thinking UI with a red error bubble that shows the
            // exception message and a fixed checklist. This path stores no message for the turn.
            await Dispatcher.InvokeAsync(() =>
            {
                ClearThinkingUi();

                var errorBubble = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(255, 235, 235)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(198, 40, 40)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 10, 80, 10),
                    HorizontalAlignment = HorizontalAlignment.Left
                };

                var errorContent = new TextBlock
                {
                    Text = $"❌ 处理消息时出错：{ex.Message}\n\n请检查：\n1. WSL实例是否启动\n2. PostgreSQL和Milvus服务是否运行\n3. 模型是否已下载",
                    Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40)),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    LineHeight = 20
                };

                errorBubble.Child = errorContent;
                ChatMessages.Children.Add(errorBubble);
                ScrollToBottom();
            });

            if (!completed)
            {
                orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: false);
            }
        }
    }

    /// <summary>
    /// 用户打开对话时，请求助手按本轮意图自动开口（不依赖用户发送消息）。
    /// </summary>
    private async Task TryProactiveOpenAsync()
    {
        try
        {
            // Each guard returns without output: AI features are off, a service is not registered,
            // an intent is already active for the session, or text is already typed in the input
            // box.
            if (!_aiFeaturesEnabled)
            {
                return;
            }

            var app = (App)Application.Current;
            var orchestrator = app.Services.GetService<DialogueOrchestrator>();
            var opener = app.Services.GetService<IProactiveSessionOpenService>();
            if (orchestrator == null || opener == null)
            {
                return;
            }

            var sessionKey = GetSessionKey();
            if (orchestrator.HasActiveIntent(sessionKey))
            {
                return;
            }

            // The input counts as empty when it is blank or equals the placeholder hint, so a box
            // that shows only its hint does not block the opener.
            var inputText = MessageInput.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(inputText) && inputText != "在这里输入您的消息...")
            {
                return;
            }

            var turnId = Guid.NewGuid();
            // The input carries a marker content instead of user text. It is what BeginIntent
            // registers for this proactive turn.
            var input = new UserInput
            {
                UserId = GetCurrentUserId(),
                SessionId = _sessionId,
                Content = "(proactive_session_open)",
                Type = InputType.Text,
                Timestamp = DateTime.UtcNow,
                TurnId = turnId.ToString()
            };

            // After BeginIntent, each exit path in the inner try ends the intent through
            // CompleteIntent. Success is reported only on the fully presented path.
            var intent = orchestrator.BeginIntent(
                sessionKey,
                input,
                DialogueIntentKind.Proactive);

            try
            {
                var result = await opener.TryOpenAsync(
                    input.UserId,
                    _sessionId,
                    intent.Cts.Token);

                // A null result, a decision not to speak, or blank content ends the intent as
                // unsuccessful without showing anything.
                if (result == null || !result.ShouldSpeak || string.IsNullOrWhiteSpace(result.Content))
                {
                    orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: false);
                    return;
                }

                await orchestrator.WaitForPresentationTurnAsync(intent, intent.Cts.Token);
                // The token is checked again after the wait, so a cancellation that lands without
                // the wait throwing still stops the message from being shown.
                if (intent.Cts.IsCancellationRequested)
                {
                    orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: false);
                    return;
                }

                // One message id links the displayed bubble to the stored record, which is tagged
                // with the session_open trigger.
                var messageId = Guid.NewGuid();
                await Dispatcher.InvokeAsync(() =>
                {
                    AddAIMessage(
                        result.Content,
                        turnId: turnId,
                        messageId: messageId);
                    ScrollToBottom();
                });

                await StoreAssistantMessageAsync(
                    input,
                    turnId,
                    result.Content,
                    messageId,
                    new Dictionary<string, object?>
                    {
                        ["kind"] = "proactive",
                        ["intent_id"] = intent.IntentId.ToString("N"),
                        ["message_kind"] = DialogueMessageKind.Proactive.ToString(),
                        ["trigger"] = "session_open"
                    });

                orchestrator.MarkPresented(sessionKey, intent.IntentId);
                orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and any other failure inside the inner try both end the intent as
                // unsuccessful. The outer catch covers only the steps outside that inner try.
                orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: false);
            }
            catch
            {
                orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: false);
            }
        }
        catch
        {
            // 开场主动发话失败不影响发送框可用性
        }
    }

    #endregion
}
