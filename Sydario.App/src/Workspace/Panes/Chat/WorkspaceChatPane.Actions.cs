/*
 * Builds the chat pane's per-message UI and handles the actions on it: a right-click menu for
 * copying, quoting and deleting a bubble, construction of user and assistant bubbles, and the
 * assistant's feedback, refresh and speak buttons. Rows in ChatMessages are recognised by a
 * ChatBubbleMeta stored in their Tag, which FindChatRow, deletion and the refresh checks all
 * depend on. Deleting a message removes its stored record first, when it has a MessageId, then
 * removes the row and any time hint directly above it, and recomputes _lastRenderedMessageTime
 * from what remains. Only the last successful assistant row shows its refresh button, optionally
 * followed by a "正在思考" placeholder; SyncRefreshButtonVisibility applies that rule across the whole
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sydario.App.Services.Voice;
using Sydario.App.Utils;
using Sydario.IntelligentRouting.Feedback;
using Sydario.IntelligentRouting.Profile;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App.Workspace.Panes.Chat;

public partial class WorkspaceChatPane
{
    /// <summary>
    /// Builds the per-bubble context menu. Every item handler captures the same meta, and the row
    /// is passed through so that deletion can take it out of the list.
    /// </summary>
    private ContextMenu CreateBubbleContextMenu(
        ChatBubbleMeta meta,
        FrameworkElement row,
        FrameworkElement actionBar)
    {
        var menu = new ContextMenu();
        var menuCopy = new MenuItem { Header = "复制" };
        menuCopy.Click += (_, _) => CopyBubbleContent(meta);
        menu.Items.Add(menuCopy);

        var menuReply = new MenuItem { Header = "引用" };
        menuReply.Click += (_, _) => ReferenceBubble(meta);
        menu.Items.Add(menuReply);

        var menuMark = new MenuItem { Header = "标记（即将支持）" };
        menuMark.Click += (_, _) => MarkBubblePlaceholder(meta);
        menu.Items.Add(menuMark);

        menu.Items.Add(new Separator());

        var menuDelete = new MenuItem { Header = "删除" };
        // The handler awaits deletion; DeleteBubbleAsync reports its own failures through a toast.
        menuDelete.Click += async (_, _) => await DeleteBubbleAsync(meta, row);
        menu.Items.Add(menuDelete);

        menu.Closed += (_, _) =>
        {
            // The hover action bar is hidden only if the pointer has already left the row; if it
            // is still over the row, the bar stays visible.
            if (!row.IsMouseOver)
                actionBar.Visibility = Visibility.Hidden;
        };

        return menu;
    }

    private void CopyBubbleContent(ChatBubbleMeta meta)
    {
        try
        {
            // Blank or whitespace-only content is refused with an error toast instead of putting
            // an empty string on the clipboard.
            if (string.IsNullOrWhiteSpace(meta.Content))
            {
                ShowActionToast("没有可复制的内容", isError: true);
                return;
            }

            // Clipboard access can throw, for example when another process holds the clipboard
            // open, so it sits inside the try and any failure becomes an error toast.
            System.Windows.Clipboard.SetText(meta.Content);
            ShowActionToast("已复制到剪贴板");
        }
        catch (Exception ex)
        {
            ShowActionToast("复制失败：" + ex.Message, isError: true);
        }
    }

    private void ReplyBubblePlaceholder(ChatBubbleMeta meta)
    {
        ReferenceBubble(meta);
    }

    private void MarkBubblePlaceholder(ChatBubbleMeta meta)
    {
        ShowActionToast("「标记」即将支持");
    }

    private async Task DeleteBubbleAsync(ChatBubbleMeta meta, FrameworkElement? row)
    {
        // Confirmation comes before anything is touched; any answer other than Yes, including
        // closing the dialog, leaves the message intact.
        var confirm = MessageBox.Show(
            "确定删除这条消息吗？删除后不可恢复。",
            "删除消息",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            // A bubble without a MessageId has no stored record, so only its row is removed; the
            // same happens when no PostgreSQL service is registered.
            if (meta.MessageId.HasValue)
            {
                var app = (App)System.Windows.Application.Current;
                var pg = app.Services.GetService<Sydario.PostgreSQL.IPostgreSQLService>();
                if (pg != null)
                {
                    var messageId = meta.MessageId.Value;
                    // The delete runs on a thread-pool thread. ConfigureAwait(true) brings the
                    // continuation back to the UI thread, which RemoveChatRow and the toast need
                    // because they touch WPF elements.
                    await Task.Run(async () =>
                    {
                        await pg.DeleteConversationMessageAsync(messageId).ConfigureAwait(false);
                    }).ConfigureAwait(true);
                }
            }

            // With no row to remove, only the last-rendered time is recomputed from the current
            // list.
            if (row != null)
            {
                RemoveChatRow(row);
            }
            else
            {
                RefreshLastRenderedMessageTime();
            }

            ShowActionToast("消息已删除");
        }
        catch (Exception ex)
        {
            // A database failure lands here before the row is removed, so the bubble stays on
            // screen and the error text is shown.
            ShowActionToast("删除失败：" + ex.Message, isError: true);
        }
    }

    private void ShowActionToast(string message, bool isError = false)
    {
        // When _host is null the toast is dropped without any message.
        _host?.ShowActionToast(message, isError);
    }

    /// <summary>删除气泡行及紧邻上方的时间提示行。</summary>
    private void RemoveChatRow(FrameworkElement row)
    {
        // The row is removed first, which shifts later children down by one, so index - 1 still
        // points at the element directly above it. Example: a hint at 4 and the bubble at 5;
        // removing 5 checks 4 and removes the hint as well.
        var index = this.ChatMessages.Children.IndexOf(row);
        if (index < 0)
            return;

        this.ChatMessages.Children.RemoveAt(index);
        if (index > 0 && IsTimeHintElement(this.ChatMessages.Children[index - 1]))
            this.ChatMessages.Children.RemoveAt(index - 1);

        // Recomputed because the removed row may have been the latest stamped message.
        RefreshLastRenderedMessageTime();
    }

    private void RefreshLastRenderedMessageTime()
    {
        // Keeps the stamp of the last child that has one, not the largest stamp, so list order
        // decides; an empty list or one with no stamped rows yields null.
        DateTime? last = null;
        foreach (UIElement child in this.ChatMessages.Children)
        {
            var time = TryGetStampedMessageTime(child);
            if (time.HasValue)
                last = time;
        }

        _lastRenderedMessageTime = last;
    }

    /// <summary>创建用户消息UI元素</summary>
    private Border CreateUserMessageElement(string message, IReadOnlyList<MessagePartDto>? parts = null)
    {
        var border = new Border
        {
            Background = Brushes.DodgerBlue,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(15),
            HorizontalAlignment = HorizontalAlignment.Right,
            Tag = "messageBubble"
        };

        var stackPanel = new StackPanel();

        // The label copies _displayUserAddress as it is at build time; assigning the field later
        // does not change this bubble's text.
        var addressText = new TextBlock
        {
            Text = _displayUserAddress,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
            Margin = new Thickness(0, 0, 0, 5),
            HorizontalAlignment = HorizontalAlignment.Right,
            Tag = "identityUserLabel"
        };
        stackPanel.Children.Add(addressText);

        // Attachments are drawn above the text in ascending Order. User bubbles render audio parts
        // and image parts; an image part without a file path, or a part of any other kind, is
        // skipped.
        if (parts != null && parts.Count > 0)
        {
            foreach (var part in System.Linq.Enumerable.OrderBy(parts, p => p.Order))
            {
                if (part.Kind == MessagePartKind.Audio)
                {
                    stackPanel.Children.Add(CreateBubbleAudioBar(part, isUserBubble: true));
                }
                else if (part.Kind == MessagePartKind.Image && !string.IsNullOrWhiteSpace(part.FilePath))
                {
                    stackPanel.Children.Add(CreateBubbleInlineImage(part.FilePath!));
                }
            }
        }

        // A message that carries only attachments gets no text body.
        if (!string.IsNullOrWhiteSpace(message))
        {
            var messageText = CreateSelectableMessageBody(
                message,
                System.Windows.Media.Brushes.White,
                new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)),
                System.Windows.Media.Brushes.White);
            stackPanel.Children.Add(messageText);
        }
        border.Child = stackPanel;
        return border;
    }

    /// <summary>创建AI消息UI元素(支持思考中状态)</summary>
    private Border CreateAIMessageElement(
        string message,
        Guid? turnId = null,
        string? routingOutputJson = null,
        string? userInput = null,
        IdentityRenameProposal? identityProposal = null,
        bool isRefreshRevision = false,
        bool enableFeedbackActions = true,
        bool enableSpeakAction = true,
        IReadOnlyList<MessagePartDto>? parts = null)
    {
        var aiMessageBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(15),
            HorizontalAlignment = HorizontalAlignment.Left,
            Tag = "messageBubble"
        };

        var stackPanel = new StackPanel();

        var agentNameText = new TextBlock
        {
            Text = _displayAgentName,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
            Margin = new Thickness(0, 0, 0, 5),
            Tag = "identityAgentLabel"
        };

        // The revision label is added before the agent name, so it appears above it.
        if (isRefreshRevision)
        {
            stackPanel.Children.Add(new TextBlock
            {
                Text = "刷新后生成",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 153)),
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        // The stripped text is what gets displayed, tested for emptiness and passed to the
        // citation panel; the speak button and the feedback calls still use the raw message.
        var displayBody = StripNonKnowledgeBaseCitationFooter(message, routingOutputJson);

        var messageText = CreateSelectableMessageBody(displayBody,
            new SolidColorBrush(Color.FromRgb(34, 34, 34)), null, null);

        stackPanel.Children.Add(agentNameText);

        // Unlike user bubbles, assistant bubbles render only image parts here; audio parts are
        // ignored.
        if (parts != null && parts.Count > 0)
        {
            foreach (var part in System.Linq.Enumerable.OrderBy(parts, p => p.Order))
            {
                if (part.Kind == MessagePartKind.Image && !string.IsNullOrWhiteSpace(part.FilePath))
                {
                    stackPanel.Children.Add(CreateBubbleInlineImage(part.FilePath!));
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(displayBody))
        {
            stackPanel.Children.Add(messageText);
        }

        // The identity confirm panel and the citations are withheld while the message is the
        // "正在思考" placeholder.
        if (identityProposal != null && !message.Contains("正在思考"))
        {
            stackPanel.Children.Add(BuildIdentityConfirmPanel(stackPanel, identityProposal));
        }

        if (!message.Contains("正在思考"))
        {
            var citationPanel = BuildKnowledgeCitationPanel(displayBody, routingOutputJson);
            if (citationPanel != null)
                stackPanel.Children.Add(citationPanel);
        }

        // A bubble counts as thinking whenever its text contains "正在思考" anywhere.
        var isThinking = message.Contains("正在思考", StringComparison.Ordinal);
        // Feedback needs a turn id and routing output because the thumbs handlers send both.
        // Speak-only is chosen only when feedback is off. Example: turnId set, routing JSON
        // present and not thinking gives the feedback row with speak appended; with empty routing
        // JSON the bubble gets a speak-only row if enableSpeakAction is true.
        var showFeedback = enableFeedbackActions
            && turnId.HasValue
            && !string.IsNullOrEmpty(routingOutputJson)
            && !isThinking;

        var showSpeak = !showFeedback && enableSpeakAction && !isThinking;

        if (showFeedback || showSpeak)
        {
            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            Button? thumbsUpButton = null;
            Button? thumbsDownButton = null;
            Button? refreshButton = null;

            if (showFeedback)
            {
                thumbsUpButton = new Button
                {
                    Content = "👍",
                    FontSize = 18,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(8, 4, 8, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "这个回答是正确的"
                };

                thumbsDownButton = new Button
                {
                    Content = "👎",
                    FontSize = 18,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(8, 4, 8, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "这个回答不正确",
                    Margin = new Thickness(10, 0, 0, 0)
                };

                // Starts collapsed. Within this code, it becomes visible only through
                // SyncRefreshButtonVisibility, which finds it by the "habitRefresh" tag.
                refreshButton = new Button
                {
                    Content = "刷新",
                    FontSize = 12,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(8, 4, 8, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "跳过肌肉记忆，用同一轮问题重新生成（不记为👎）。仅最新一条回复可用。",
                    Margin = new Thickness(10, 0, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(68, 85, 136)),
                    Tag = "habitRefresh",
                    Visibility = Visibility.Collapsed
                };
            }

            var speakButton = new Button
            {
                Content = "🔊",
                FontSize = 16,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4, 8, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "朗读本条回复",
                Margin = showFeedback ? new Thickness(10, 0, 0, 0) : new Thickness(0),
                IsEnabled = _ttsService?.IsAvailable ?? false
            };

            speakButton.Click += async (_, _) =>
            {
                if (_ttsService == null || !_ttsService.IsAvailable)
                {
                    ShowActionToast("本机语音播报不可用");
                    return;
                }

                if (_voiceRecordingState == VoiceRecordingState.Recording)
                {
                    ShowActionToast("正在录音，请先结束录音再播报");
                    return;
                }

                // The button stays disabled for the whole playback and is re-enabled in finally,
                // so a failed SpeakAsync still frees it.
                speakButton.IsEnabled = false;
                try
                {
                    await _ttsService.SpeakAsync(message).ConfigureAwait(true);
                }
                finally
                {
                    speakButton.IsEnabled = true;
                }
            };

            // The null checks repeat showFeedback for the compiler; all three buttons exist
            // exactly when showFeedback is true.
            if (showFeedback && thumbsUpButton != null && thumbsDownButton != null && refreshButton != null)
            {
                var feedbackStatusText = new TextBlock
                {
                    Text = string.Empty,
                    FontSize = 11,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Both thumbs are disabled before the await so a second click cannot submit twice.
                // This handler leaves them disabled whatever the outcome.
                thumbsUpButton.Click += async (s, e) =>
                {
                    thumbsUpButton.IsEnabled = false;
                    thumbsDownButton.IsEnabled = false;

                    var extras = BuildFeedbackMetadataExtras(routingOutputJson, isDown: false);
                    // turnId and routingOutputJson are non-null here because showFeedback required
                    // them. FindChatRow walks up from the bubble at click time, so the anchor is
                    // whichever row holds the bubble then, or null if none does.
                    var ok = await HandleFeedbackAsync(
                        turnId!.Value,
                        routingOutputJson!,
                        userInput ?? string.Empty,
                        message,
                        isCorrect: true,
                        anchorMessage: FindChatRow(aiMessageBorder),
                        extraMetadata: extras);

                    feedbackStatusText.Text = ok ? "已记录 👍" : "保存失败";
                    feedbackStatusText.Foreground = ok
                        ? new SolidColorBrush(Color.FromRgb(34, 139, 34))
                        : Brushes.Red;
                };

                // A 👎 is saved in two stages: first a plain "default_down" record with side
                // effects, then, if the user picks chips or writes a complaint, a "chips_override"
                // record with runSideEffects false.
                thumbsDownButton.Click += async (s, e) =>
                {
                    thumbsUpButton.IsEnabled = false;
                    thumbsDownButton.IsEnabled = false;

                    var extras = BuildFeedbackMetadataExtras(routingOutputJson, isDown: true);
                    extras["feedback_stage"] = "default_down";
                    var ok = await HandleFeedbackAsync(
                        turnId!.Value,
                        routingOutputJson!,
                        userInput ?? string.Empty,
                        message,
                        isCorrect: false,
                        anchorMessage: FindChatRow(aiMessageBorder),
                        extraMetadata: extras);

                    feedbackStatusText.Text = ok ? "已记录 👎" : "保存失败";
                    feedbackStatusText.Foreground = ok
                        ? new SolidColorBrush(Color.FromRgb(180, 100, 60))
                        : Brushes.Red;

                    // Unlike 👍, a failed 👎 re-enables both buttons so the vote can be tried again.
                    if (!ok)
                    {
                        thumbsUpButton.IsEnabled = true;
                        thumbsDownButton.IsEnabled = true;
                        return;
                    }

                    // A null pick means the chip prompt was dismissed; the first 👎 record stands
                    // on its own.
                    var chipPick = await PromptThumbsDownChipsAsync();
                    if (chipPick == null)
                        return;

                    var extrasUp = BuildFeedbackMetadataExtras(routingOutputJson, isDown: true);
                    extrasUp["feedback_stage"] = "chips_override";
                    // An empty chip list and a blank complaint are left out of the metadata
                    // instead of being sent as empty values.
                    if (chipPick.ChipIds.Count > 0)
                        extrasUp["feedback_chips"] = chipPick.ChipIds;
                    if (!string.IsNullOrWhiteSpace(chipPick.ComplaintText))
                        extrasUp["user_complaint_text"] = chipPick.ComplaintText.Trim();

                    try
                    {
                        // Chip selections are recorded through the catalog only when one is
                        // registered; an exception here does not stop the second save.
                        var catalog = ((App)System.Windows.Application.Current).Services.GetService<IFeedbackChipCatalog>();
                        catalog?.RecordSelection(chipPick.ChipIds);
                    }
                    catch
                    {
                    }

                    var okUp = await HandleFeedbackAsync(
                        turnId!.Value,
                        routingOutputJson!,
                        userInput ?? string.Empty,
                        message,
                        isCorrect: false,
                        anchorMessage: FindChatRow(aiMessageBorder),
                        extraMetadata: extrasUp,
                        runSideEffects: false);

                    // The status text keeps the saved 👎 visible and reports only whether the
                    // supplement was saved.
                    feedbackStatusText.Text = okUp ? "已记录 👎 · 已补充" : "已记录 👎 · 补充保存失败";
                    feedbackStatusText.Foreground = okUp
                        ? new SolidColorBrush(Color.FromRgb(180, 100, 60))
                        : Brushes.OrangeRed;
                };

                refreshButton.Click += async (s, e) =>
                {
                    // Eligibility is checked again at click time because newer messages may have
                    // arrived since the button was shown; a stale button is then hidden again.
                    var aiRow = FindChatRow(aiMessageBorder);
                    if (aiRow == null || !IsTrailingRefreshableAssistantRow(aiRow))
                    {
                        ShowActionToast("仅最新一条回复支持刷新");
                        SyncRefreshButtonVisibility();
                        return;
                    }

                    // All three buttons are disabled before the refresh starts and are not
                    // re-enabled in this handler; the row and its meta are handed to
                    // ProcessRefreshTurnAsync.
                    refreshButton.IsEnabled = false;
                    thumbsUpButton.IsEnabled = false;
                    thumbsDownButton.IsEnabled = false;
                    var meta = TryGetBubbleMeta(aiRow);
                    await ProcessRefreshTurnAsync(
                        turnId!.Value,
                        userInput ?? string.Empty,
                        message,
                        routingOutputJson!,
                        meta,
                        aiRow);
                };

                actionsPanel.Children.Add(thumbsUpButton);
                actionsPanel.Children.Add(thumbsDownButton);
                actionsPanel.Children.Add(refreshButton);
                actionsPanel.Children.Add(speakButton);
                actionsPanel.Children.Add(feedbackStatusText);
            }
            else
            {
                actionsPanel.Children.Add(speakButton);
            }

            stackPanel.Children.Add(actionsPanel);
        }

        aiMessageBorder.Child = stackPanel;
        return aiMessageBorder;
    }

    /// <summary>仅「尾部助手成功气泡」允许刷新（其后为空或仅为「正在思考…」）。</summary>
    private bool IsTrailingRefreshableAssistantRow(FrameworkElement row)
    {
        // A row qualifies only if it is visible, tagged with an assistant ChatBubbleMeta that
        // allows actions, and carries at least one of routing output, user input or turn id.
        if (row.Visibility != Visibility.Visible)
            return false;
        var meta = row.Tag as ChatBubbleMeta;
        if (meta == null || meta.IsUser || !meta.AllowActions)
            return false;
        if (string.IsNullOrWhiteSpace(meta.RoutingOutputJson) && string.IsNullOrWhiteSpace(meta.UserInputForTurn) && !meta.TurnId.HasValue)
            return false;

        var idx = this.ChatMessages.Children.IndexOf(row);
        if (idx < 0)
            return false;

        // Every visible row after it must be a time hint or an assistant bubble containing "正在思考";
        // hidden children are skipped, and an element without meta or any user bubble disqualifies
        // it. Example: [assistant, hint, thinking] gives true; [assistant, user] gives false.
        for (var i = idx + 1; i < this.ChatMessages.Children.Count; i++)
        {
            var child = this.ChatMessages.Children[i] as FrameworkElement;
            if (child == null || child.Visibility != Visibility.Visible)
                continue;
            if (IsTimeHintElement(child))
                continue;
            var m = child.Tag as ChatBubbleMeta;
            if (m == null)
                return false;
            if (m.IsUser)
                return false;
            // 仅「正在思考」视为同一尾项
            if (!m.Content.Contains("正在思考", StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    private void SyncRefreshButtonVisibility()
    {
        // Calls from other threads are sent synchronously through Dispatcher.Invoke, because the
        // method reads and writes WPF elements.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(SyncRefreshButtonVisibility);
            return;
        }

        FrameworkElement? trailing = null;
        // Scans from the bottom and stops at the first visible, non-thinking assistant row that
        // passes IsTrailingRefreshableAssistantRow. Rows that fail are skipped, so trailing stays
        // null when, for example, the last bubble is a user message.
        for (var i = this.ChatMessages.Children.Count - 1; i >= 0; i--)
        {
            if (this.ChatMessages.Children[i] is not FrameworkElement row)
                continue;
            if (row.Visibility != Visibility.Visible)
                continue;
            var meta = row.Tag as ChatBubbleMeta;
            if (meta == null)
                continue;
            if (meta.IsUser || !meta.AllowActions)
                continue;
            if (meta.Content.Contains("正在思考", StringComparison.Ordinal))
                continue;
            if (!IsTrailingRefreshableAssistantRow(row))
                continue;
            trailing = row;
            break;
        }

        // Every row's refresh buttons are set on each pass, so at most the trailing row shows one
        // and any button shown earlier is collapsed again.
        foreach (var ui in this.ChatMessages.Children)
        {
            if (ui is not FrameworkElement row)
                continue;
            foreach (var b in FindVisualChildren<Button>(row))
            {
                if (b.Tag as string != "habitRefresh")
                    continue;
                b.Visibility = ReferenceEquals(row, trailing) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Recursive pre-order walk of the visual tree; a match is yielded before its descendants, and
    /// the descendants of a match are searched too.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null)
            yield break;

        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t)
                yield return t;

            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Climbs visual parents from any element inside a bubble to the first ancestor whose Tag is a
    /// ChatBubbleMeta, which is what marks a chat row. Returns null when the chain ends without
    /// one.
    /// </summary>
    private static FrameworkElement? FindChatRow(DependencyObject? child)
    {
        while (child != null)
        {
            if (child is FrameworkElement fe && fe.Tag is ChatBubbleMeta)
                return fe;

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }
}
