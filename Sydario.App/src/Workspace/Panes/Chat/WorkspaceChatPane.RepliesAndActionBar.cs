/*
 * Handles per-message chat UI outside the streaming path: a voice transcript that is computed on
 * first request and then toggled, the error, stopped and final assistant replies, and a hover
 * action bar on each bubble. Each reply helper clears the thinking UI, adds a bubble through
 * AddAIMessage and scrolls to the bottom, so the new bubble takes the placeholder's place. The
 * action bar sits in one of two slots per bubble: an inline slot over the bottom corner for
 * multi-line content, or a side slot beside single-line content. A nullable flag held by the
 * caller records which slot is in use, so PlaceBubbleActionBar moves the bar only when that choice
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sydario.App.Utils;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.App.Workspace.Panes.Chat;

public partial class WorkspaceChatPane : UserControl
{
    /// <summary>
    /// Transcription runs only while the transcript is blank, the audio file exists and a service
    /// is available; later clicks just toggle visibility. Because the method is async void, the
    /// catch block keeps read or transcription failures from escaping and restores the menu item.
    /// </summary>
    private async void ShowTranscript_Click(TextBlock transcriptBlock, string? audioPath, MenuItem showTranscript)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(transcriptBlock.Text)
                && !string.IsNullOrWhiteSpace(audioPath)
                && File.Exists(audioPath)
                && _transcriptionService != null)
            {
                // Disabling the item for the duration of the awaits stops a second click from
                // starting a parallel transcription.
                showTranscript.IsEnabled = false;
                showTranscript.Header = "识别中…";
                // The file is read on a thread-pool thread, and ConfigureAwait(true) resumes on
                // the UI thread so the controls below can be updated.
                var bytes = await Task.Run(() => File.ReadAllBytes(audioPath)).ConfigureAwait(true);
                var text = await _transcriptionService.TranscribeAsync(bytes).ConfigureAwait(true);
                // An empty result leaves the transcript blank and restores the item's first
                // caption, so a later click retries.
                if (string.IsNullOrWhiteSpace(text))
                {
                    ShowActionToast("未能识别语音，请重试或改用文字", true);
                    showTranscript.Header = "转文字";
                    showTranscript.IsEnabled = true;
                    return;
                }
                transcriptBlock.Text = text;
                showTranscript.Header = "显示/隐藏文字";
                showTranscript.IsEnabled = true;
            }
            // Reached on every click; with no text there is nothing to show, so visibility is left
            // unchanged.
            if (string.IsNullOrWhiteSpace(transcriptBlock.Text)) return;
            // Any state other than Visible, including Hidden, becomes Visible.
            transcriptBlock.Visibility = transcriptBlock.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        catch (Exception ex)
        {
            ShowActionToast("转文字失败：" + ex.Message, true);
            showTranscript.Header = "转文字";
            showTranscript.IsEnabled = true;
        }
    }

    /// <summary>
    /// Unlike ShowStoppedReply, this also turns off the routing UI before posting the error as a
    /// new bubble with a fresh id and no turn, routing or reference data.
    /// </summary>
    private void ShowRequestFailedReply(Exception ex)
    {
        ClearThinkingUi();
        SetRoutingUiActive(false, true);
        AddAIMessage("抱歉，处理您的请求时出现错误：" + ex.Message, null, null, null, null, Guid.NewGuid(), null, null, false, false, null);
        ScrollToBottom();
    }

    private void ShowStoppedReply()
    {
        ClearThinkingUi();
        AddAIMessage("已停止", null, null, null, null, Guid.NewGuid(), null, null, false, false, null);
        ScrollToBottom();
    }

    private void ResetThinkingPlaceholder()
    {
        ClearThinkingUi();
        // The flag is cleared before the placeholder is shown again, so the restarted placeholder
        // begins as if no progress bubble had been shown.
        _progressBubbleShown = false;
        ShowThinkingPlaceholder();
    }

    private void AddFinalAssistantReply(
        string content,
        Guid turnId,
        string? routingOutputJson,
        string userMessage,
        RoutingResult routingResult,
        Guid assistantMessageId,
        IReadOnlyList<MessageReferenceItem>? assistantRefs,
        bool isRefreshRevision,
        List<MessagePartDto> imageParts)
    {
        // Image job cards are folded in first, and the same imageParts list is then passed on to
        // AddAIMessage.
        FinalizeChatImageJobCardsIntoBubble(imageParts);
        AddAIMessage(
            content,
            turnId,
            routingOutputJson,
            userMessage,
            routingResult.IdentityRenameProposal,
            assistantMessageId,
            null,
            assistantRefs,
            isRefreshRevision,
            false,
            imageParts);
        ScrollToBottom();
    }

    // ========== Bubble action bar ==========

    private void ApplyBubbleReferencesMaxWidthOnLoaded(Border bubble, FrameworkElement refsBlock)
    {
        // Declaring the handler as null first lets the lambda unsubscribe itself, so the width is
        // applied only on the first Loaded even if the bubble is loaded again.
        RoutedEventHandler? onLoaded = null;
        onLoaded = (_, _) =>
        {
            bubble.Loaded -= onLoaded;
            ApplyBubbleReferencesMaxWidth(refsBlock, bubble);
        };
        bubble.Loaded += onLoaded;
    }

    /// <summary>
    /// Same one-shot Loaded pattern, applied to the attachments block.
    /// </summary>
    private void ApplyBubbleAttachmentsMaxWidthOnLoaded(Border bubble, FrameworkElement attachmentsBlock)
    {
        RoutedEventHandler? onLoaded = null;
        onLoaded = (_, _) =>
        {
            bubble.Loaded -= onLoaded;
            ApplyBubbleAttachmentsMaxWidth(attachmentsBlock, bubble);
        };
        bubble.Loaded += onLoaded;
    }

    /// <summary>
    /// A WPF element can have only one logical parent, so the bar must leave its current Panel or
    /// Decorator before it can become another slot's child.
    /// </summary>
    private static void DetachBubbleActionBar(StackPanel actionBar)
    {
        if (actionBar.Parent is Panel panel)
        {
            panel.Children.Remove(actionBar);
            return;
        }
        if (actionBar.Parent is Decorator decorator)
            decorator.Child = null;
    }

    private static void HideBubbleActionBar(Border bubble, StackPanel actionBar, Border inlineSlot, Border sideSlot)
    {
        // While the bubble's context menu is open the bar stays visible.
        if (bubble.ContextMenu?.IsOpen ?? false) return;
        actionBar.Visibility = Visibility.Collapsed;
        inlineSlot.Visibility = Visibility.Collapsed;
        sideSlot.Visibility = Visibility.Collapsed;
        // Zeroes any vertical shift on the inline slot, so the next show starts from no offset.
        if (inlineSlot.RenderTransform is TranslateTransform translate)
            translate.Y = 0;
    }

    private static void PlaceBubbleActionBar(
        ref bool? placedInline,
        bool preferInline,
        StackPanel actionBar,
        Border inlineSlot,
        Border sideSlot,
        ChatBubbleMeta meta)
    {
        // A null flag never equals a bool, so the first call always places the bar; the Parent
        // check re-places a bar that was detached elsewhere.
        if (placedInline == preferInline && actionBar.Parent != null) return;
        placedInline = preferInline;
        DetachBubbleActionBar(actionBar);
        if (preferInline)
        {
            inlineSlot.Child = actionBar;
            sideSlot.Child = null;
            sideSlot.Visibility = Visibility.Collapsed;
            inlineSlot.VerticalAlignment = VerticalAlignment.Bottom;
            // Inline bars sit in the bottom-left corner of user bubbles and the bottom-right of
            // other bubbles.
            inlineSlot.HorizontalAlignment = meta.IsUser ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            inlineSlot.Margin = new Thickness(6);
            // An existing TranslateTransform is reused, so the offset that HideBubbleActionBar
            // resets is always on this object.
            if (inlineSlot.RenderTransform is not TranslateTransform)
                inlineSlot.RenderTransform = new TranslateTransform();
        }
        else
        {
            sideSlot.Child = actionBar;
            inlineSlot.Child = null;
            inlineSlot.Visibility = Visibility.Collapsed;
            sideSlot.VerticalAlignment = VerticalAlignment.Bottom;
            // A 2-pixel gap, on the right for user bubbles and on the left for others.
            sideSlot.Margin = meta.IsUser ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
            sideSlot.RenderTransform = null;
        }
    }

    private void ShowBubbleActionBar(
        ref bool? placedInline,
        Border bubble,
        StackPanel actionBar,
        Border inlineSlot,
        Border sideSlot,
        ChatBubbleMeta meta)
    {
        // Placement runs before the bar becomes visible, so it appears directly in the slot that
        // matches the content's line count.
        var multiLine = IsBubbleContentMultiLine(bubble);
        PlaceBubbleActionBar(ref placedInline, multiLine, actionBar, inlineSlot, sideSlot, meta);
        actionBar.Visibility = Visibility.Visible;
        if (multiLine)
        {
            inlineSlot.Visibility = Visibility.Visible;
            // Only the inline slot is adjusted against the viewport; the side slot relies on its
            // alignment alone.
            PositionInlineActionBarInViewport(bubble, inlineSlot, meta.IsUser);
            return;
        }
        sideSlot.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Each call appends one button, so buttons appear in the order they are added.
    /// </summary>
    private static void AddBubbleActionButton(StackPanel bar, string glyph, string tip, RoutedEventHandler onClick)
    {
        var button = CreateBubbleActionButton(glyph, tip);
        button.Click += onClick;
        bar.Children.Add(button);
    }
}
