/*
 * Builds the visual tree for one chat message and keeps its widths in step with the chat scroll
 * viewer. WrapBubbleWithActions is the entry point. It moves the bubble's body into an overlay
 * Grid, builds a hover action bar, stacks optional citation, attachment and reference blocks
 * around the bubble, and applies max widths. Later code finds these parts by their string Tags
 * ("messageBubble", "messageBody", "bubbleReferences", the identity label tags), so the tag
 * strings here and in the Find helpers must stay in sync. Placement of the hover bar is worked out
 * on each mouse enter from measured sizes. RowHolder links the delete button to a row that does
 * not exist yet when the button is built.
 */
using Sydario.App.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Sydario.App.Workspace.Panes.Chat;

public partial class WorkspaceChatPane
{
    /// <summary>
    /// Returns the outer row Grid, which is tagged with meta and has the bubble nested inside it.
    /// Any existing string Tag on the bubble is kept, so a bubble tagged with another string is
    /// found later only through FindPrimaryMessageBubble's background fallback.
    /// </summary>
    private FrameworkElement WrapBubbleWithActions(Border bubble, ChatBubbleMeta meta)
    {
        bubble.Margin = new Thickness(0);
        bubble.HorizontalAlignment = meta.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        if (bubble.Tag is not string)
        {
            bubble.Tag = "messageBubble";
        }

        // 操作栏以 overlay 形态浮在气泡上（actionBarInlineSlot）。
        // 侧栏（actionBarSideSlot）默认隐藏。
        var actionBar = CreateBubbleActionBar(meta, out var rowHolder);
        // The bar has no parent yet. ApplyPlacement attaches it to inlineSlot on the first hover
        // and detaches it on leave; this code never puts it in sideSlot.
        actionBar.Visibility = Visibility.Collapsed;

        // 在 bubble.Child(MessageBody)的外层包一层 Grid，作为"气泡 overlay" 的容器；
        // inlineSlot 作为该 Grid 的子元素，悬浮时显示、贴气泡底部浮动。
        var originalChild = bubble.Child;
        // The body must be detached before it goes into the Grid, because a WPF element can have
        // only one logical parent and adding it while still Border.Child would throw.
        bubble.Child = null;

        var bubbleOverlayRoot = new Grid
        {
            Tag = "bubbleOverlayRoot"
        };
        if (originalChild is not null)
        {
            bubbleOverlayRoot.Children.Add(originalChild);
        }

        var inlineSlot = new Border
        {
            Tag = "actionBarInlineSlot",
            HorizontalAlignment = meta.IsUser ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6),
            // 半透明白浮层：不压死气泡原色，贴底部悬浮。
            Background = new SolidColorBrush(Color.FromArgb(0xE8, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2, 1, 2, 1),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = true,
            RenderTransform = new TranslateTransform()
        };
        // The overlay shares the Grid cell with the message body, so ZIndex 10 draws it on top
        // instead of underneath.
        Panel.SetZIndex(inlineSlot, 10);
        bubbleOverlayRoot.Children.Add(inlineSlot);

        bubble.Child = bubbleOverlayRoot;

        // actionBarSideSlot 位于气泡外侧；默认不可见。
        var sideSlot = new Border
        {
            Tag = "actionBarSideSlot",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = meta.IsUser ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0),
            Visibility = Visibility.Collapsed,
            Background = System.Windows.Media.Brushes.Transparent
        };

        var bubbleRow = new Grid
        {
            Background = System.Windows.Media.Brushes.Transparent,
            HorizontalAlignment = meta.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };

        // With actions, two Auto columns put the empty side slot on the inner side of the bubble:
        // to its left for user messages, to its right for agent messages. Without actions, the
        // bubble sits alone and sideSlot is never added.
        if (meta.AllowActions)
        {
            bubbleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bubbleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (meta.IsUser)
            {
                Grid.SetColumn(sideSlot, 0);
                Grid.SetColumn(bubble, 1);
            }
            else
            {
                Grid.SetColumn(bubble, 0);
                Grid.SetColumn(sideSlot, 1);
            }
            bubbleRow.Children.Add(sideSlot);
            bubbleRow.Children.Add(bubble);
        }
        else
        {
            bubbleRow.Children.Add(bubble);
        }

        FrameworkElement? attachmentsBlock = null;
        if (meta.Attachments is { Count: > 0 })
        {
            attachmentsBlock = CreateBubbleAttachmentsBlock(meta.Attachments, meta.IsUser);
        }

        FrameworkElement? knowledgeCiteBlock = null;
        if (meta.KnowledgeCitations is { Count: > 0 })
        {
            knowledgeCiteBlock = CreateBubbleKnowledgeCiteBlock(meta.KnowledgeCitations, meta.IsUser);
        }

        FrameworkElement? refsBlock = null;
        if (meta.References is { Count: > 0 })
        {
            refsBlock = CreateBubbleReferencesBlock(meta.References, meta.IsUser);
        }

        FrameworkElement messageRow = bubbleRow;
        // Vertical order is citations, then attachments, then the bubble row, then references.
        // When none of the blocks exist, the bubble row is used directly and no StackPanel is
        // added.
        if (attachmentsBlock is not null || knowledgeCiteBlock is not null || refsBlock is not null)
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = meta.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            if (knowledgeCiteBlock is not null)
            {
                stack.Children.Add(knowledgeCiteBlock);
            }
            if (attachmentsBlock is not null)
            {
                stack.Children.Add(attachmentsBlock);
            }

            stack.Children.Add(bubbleRow);
            if (refsBlock is not null)
            {
                stack.Children.Add(refsBlock);
            }

            messageRow = stack;
        }

        // The 56 px margin on the side away from the speaker offsets user and agent messages from
        // each other. Tag = meta lets the row be mapped back to its message.
        var row = new Grid
        {
            Tag = meta,
            Background = System.Windows.Media.Brushes.Transparent,
            HorizontalAlignment = meta.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = meta.IsUser ? new Thickness(56, 10, 12, 10) : new Thickness(12, 10, 56, 10)
        };
        // The delete button already captured this holder, so it can only remove the row from this
        // point on.
        rowHolder.Row = row;
        row.Children.Add(messageRow);
        if (meta.AllowActions)
        {
            bubble.ContextMenu = CreateBubbleContextMenu(meta, row, actionBar);
        }

        // This is applied immediately, possibly with fallback widths (360 for the bubble) if the
        // scroll viewer has not been measured yet.
        ApplyChatBubbleMaxWidth(bubble, row);
        if (refsBlock is not null)
        {
            ApplyBubbleReferencesMaxWidth(refsBlock, bubble);
            // The first pass may run before the bubble has an ActualWidth, so
            // GetBubbleReferencesMaxWidth falls back to MaxWidth. The Loaded pass recomputes the
            // widths from real sizes.
            bubble.Loaded += (_, _) =>
            {
                if (refsBlock is not null)
                {
                    ApplyBubbleReferencesMaxWidth(refsBlock, bubble);
                }
            };
        }
        if (attachmentsBlock is not null)
        {
            // Same two-pass sizing as the references block: once now and again when the bubble is
            // loaded.
            ApplyBubbleAttachmentsMaxWidth(attachmentsBlock, bubble);
            bubble.Loaded += (_, _) =>
            {
                if (attachmentsBlock is not null)
                {
                    ApplyBubbleAttachmentsMaxWidth(attachmentsBlock, bubble);
                }
            };
        }

        if (meta.AllowActions)
        {
            // Set to true while the bar is shown inline and reset to null on leave. It gates
            // detaching the bar in the hide branch.
            bool? placedInline = null;

            void ApplyPlacement(bool showing)
            {
                if (!showing)
                {
                    // Hidden rather than Collapsed keeps both slots' layout space, so hiding the
                    // bar does not reflow the row.
                    sideSlot.Visibility = Visibility.Hidden;
                    inlineSlot.Visibility = Visibility.Hidden;
                    if (placedInline == true && actionBar.Parent == inlineSlot)
                    {
                        // Detaching lets the next hover re-attach the bar through ??=. The slot
                        // then has no measured child, so the next placement may use the 30 px
                        // fallback height.
                        inlineSlot.Child = null;
                        actionBar.Visibility = Visibility.Hidden;
                    }
                    placedInline = null;
                    return;
                }

                // Multi-line bubbles keep the bar at the bottom and follow scrolling. The second
                // call runs at Loaded priority, after the newly attached bar has been measured, so
                // the viewport math uses its real height instead of 30.
                if (IsBubbleContentMultiLine(bubble))
                {
                    // 多行气泡：浮块贴气泡底部，并随视口调整位置。
                    sideSlot.Visibility = Visibility.Hidden;
                    inlineSlot.Child ??= actionBar;
                    actionBar.Visibility = Visibility.Visible;
                    inlineSlot.Visibility = Visibility.Visible;
                    placedInline = true;
                    PositionInlineActionBarInViewport(bubble, inlineSlot, meta.IsUser);
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                        () => PositionInlineActionBarInViewport(bubble, inlineSlot, meta.IsUser));
                }
                else
                {
                    // 单行气泡：浮块按气泡高度对齐。
                    var bubbleHeight = bubble.ActualHeight;
                    // Before the bar is measured, 30 px is assumed. The offset only changes the
                    // left margin: a 40 px bubble with a 30 px slot gives offset -5 and a left
                    // margin of 1, and a 20 px bubble gives offset 5 and a left margin of 11.
                    var slotHeight = inlineSlot.ActualHeight > 1 ? inlineSlot.ActualHeight : 30;
                    var offset = (slotHeight - bubbleHeight) / 2.0;
                    inlineSlot.VerticalAlignment = VerticalAlignment.Top;
                    inlineSlot.HorizontalAlignment = meta.IsUser ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                    inlineSlot.Margin = new Thickness(6 + offset, 0, 6, 0);
                    inlineSlot.Child ??= actionBar;
                    actionBar.Visibility = Visibility.Visible;
                    inlineSlot.Visibility = Visibility.Visible;
                    placedInline = true;
                }
            }

            // Placement is recomputed on every enter, because bubble height, line count and scroll
            // position may have changed since the last hover.
            row.MouseEnter += (_, _) => ApplyPlacement(true);
            row.MouseLeave += (_, _) => ApplyPlacement(false);
        }

        return row;
    }

    /// <summary>
    /// A read-only TextBox is used so that text can be selected and copied. A transparent caret and
    /// IsReadOnlyCaretVisible=false hide the caret, and a null message becomes empty text. With
    /// scrollbars disabled the box grows to its content, and IsBubbleContentMultiLine reads that
    /// height; the "messageBody" tag lets FindMessageBodyElement pick it directly.
    /// </summary>
    private static System.Windows.Controls.TextBox CreateSelectableMessageBody(string message, Brush foreground, Brush? selectionBrush = null, Brush? selectionTextBrush = null)
    {
        var body = new System.Windows.Controls.TextBox
        {
            Text = message ?? string.Empty,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = foreground,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Cursor = System.Windows.Input.Cursors.IBeam,
            FocusVisualStyle = null,
            Tag = "messageBody",
            CaretBrush = System.Windows.Media.Brushes.Transparent
        };

        // Selection brushes are overridden only when they are passed in; otherwise the TextBox
        // defaults stay.
        if (selectionBrush is not null)
        {
            body.SelectionBrush = selectionBrush;
        }
        if (selectionTextBrush is not null)
        {
            body.SelectionTextBrush = selectionTextBrush;
        }

        return body;
    }

    /// <summary>多行判断：跳过用户时间/身份标签（这些都是单行小号 TextBlock），按主要的 MessageBody 文本行数为准。</summary>
    private static bool IsBubbleContentMultiLine(Border bubble)
    {
        // A TextBox is a Control, so its FontSize is used; a TextBlock falls back to 14 unless it
        // has an explicit LineHeight. At 14 px the line height is 20.3 and the threshold is about
        // 27.4, so one line (about 19 px) counts as single and two lines count as multi. If the
        // body is not found, not yet measured, or under the threshold, a bubble taller than 78 px
        // still counts as multi-line.
        var body = FindMessageBodyElement(bubble);
        if (body is not null && body.ActualHeight > 1)
        {
            var fontSize = (body as Control)?.FontSize ?? 14d;
            var lineHeight = fontSize * 1.45;
            if (body is TextBlock block && block.LineHeight > 0)
            {
                lineHeight = block.LineHeight;
            }

            if (body.ActualHeight > lineHeight * 1.35)
            {
                return true;
            }
        }

        return bubble.ActualHeight > 78;
    }

    /// <summary>
    /// Walks the visual tree depth-first, so it returns null before templates are applied. For each
    /// child, a "messageBody" tag wins first, then any text element of at least 13.5 px, and
    /// otherwise a small text element is remembered as this level's fallback. A non-null result
    /// from a child's subtree, including that subtree's fallback, is returned at once, so earlier
    /// subtrees win over later siblings.
    /// </summary>
    private static FrameworkElement? FindMessageBodyElement(DependencyObject root)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        FrameworkElement? fallback = null;
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement element)
            {
                var tagText = element.Tag as string;
                // 身份标签明确跳过（小号单行），不作为兜底
                if (tagText != "identityUserLabel" && tagText != "identityAgentLabel")
                {
                    if (tagText == "messageBody")
                    {
                        return element;
                    }

                    // The 13.5 threshold separates the 14 px body from smaller labels, such as the
                    // 11 px reference text.
                    if ((child is TextBlock tb && tb.FontSize >= 13.5)
                        || (child is System.Windows.Controls.TextBox tx && tx.FontSize >= 13.5))
                    {
                        return element;
                    }

                    if (child is TextBlock or System.Windows.Controls.TextBox)
                    {
                        fallback = element;
                    }
                }
            }

            var nested = FindMessageBodyElement(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return fallback;
    }

    /// <summary>浮块贴气泡底部；气泡底部滚出视口时，浮块上移到视口内可见的位置。</summary>
    private void PositionInlineActionBarInViewport(Border bubble, FrameworkElement inlineSlot, bool isUser)
    {
        // Any exception is swallowed, for example TransformToAncestor throwing when the bubble is
        // not inside ChatScrollViewer; the transform then keeps its previous Y.
        try
        {
            if (inlineSlot.RenderTransform is not TranslateTransform translate)
            {
                translate = new TranslateTransform();
                inlineSlot.RenderTransform = translate;
            }

            // The single-line path in ApplyPlacement switches the slot to Top alignment with a
            // computed margin, so the bottom-anchored layout is restored here first.
            inlineSlot.VerticalAlignment = VerticalAlignment.Bottom;
            inlineSlot.HorizontalAlignment = isUser ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            inlineSlot.Margin = new Thickness(6);

            var bubbleHeight = bubble.ActualHeight;
            if (bubbleHeight <= 1 || ChatScrollViewer is not { IsVisible: true, ViewportHeight: > 1 })
            {
                translate.Y = 0;
                return;
            }

            var chromeHeight = inlineSlot.ActualHeight > 1 ? inlineSlot.ActualHeight : 30d;
            // This value is negative when the bubble's top has scrolled above the viewport.
            var bubbleTopInScroll = bubble.TransformToAncestor(ChatScrollViewer).Transform(new Point(0, 0)).Y;
            var viewportHeight = ChatScrollViewer.ViewportHeight;

            // These give the visible slice of the bubble in its own coordinates. A 600 px bubble
            // with its top at -100 in a 400 px viewport gives a visible range of 100 to 300. If 8
            // px or less is visible, no shift is applied.
            var viewportTop = Math.Max(0, -bubbleTopInScroll);
            var viewportBottom = Math.Min(bubbleHeight, viewportHeight - bubbleTopInScroll);

            if (viewportBottom <= viewportTop + 8)
            {
                translate.Y = 0;
                return;
            }

            // Continuing the example: the target is 294, the resting position is 594 and the shift
            // is -300. With a 30 px bar the lower bound is -(600-100-30-12) = -458, so -300
            // stands. The upper clamp of 0 keeps the bar from moving below its resting position at
            // the bubble's bottom.
            var targetCenterY = viewportBottom - 6;
            var restingCenterY = bubbleHeight - 6;
            var shift = targetCenterY - restingCenterY;

            // 下限保证浮块图标仍可点击。
            var minShift = -(bubbleHeight - viewportTop - chromeHeight - 12);
            if (shift < minShift)
            {
                shift = minShift;
            }

            if (shift > 0)
            {
                shift = 0;
            }

            translate.Y = shift;
        }
        catch
        {
            // 视觉跟随为锦上添花，失败时不影响核心聊天体验。
        }
    }

    /// <summary>消息引用块：每条引用为可点击的「[角色] 首行预览」。</summary>
    private FrameworkElement CreateBubbleReferencesBlock(IReadOnlyList<MessageReferenceItem> references, bool alignRight)
    {
        // Separators go between items only. Each iteration declares its own item, so each click
        // handler scrolls to its own MessageId. The nesting Border > ScrollViewer > StackPanel >
        // Border > TextBlock is exactly what ApplyBubbleReferencesMaxWidth pattern-matches; if it
        // changes, the per-row widths stop being applied.
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        for (var i = 0; i < references.Count; i++)
        {
            if (i > 0)
            {
                stack.Children.Add(CreateReferencedSeparator());
            }

            var item = references[i];
            var roleLabel = item.IsUser ? "你" : "AI";
            var preview = NormalizeReferencePreview(item.Content);
            // The row text is cut visually by NoWrap plus CharacterEllipsis, while the tooltip is
            // capped at 80 characters: a 100-character preview shows its first 80 plus "…".
            var tooltip = preview.Length > 80 ? preview[..80] + "…" : preview;
            var text = new TextBlock
            {
                Text = $"[{roleLabel}] {preview}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(112, 112, 112)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tooltip
            };
            var row = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Child = text,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(2, 2, 2, 2),
                Tag = "bubbleReferenceRow"
            };
            row.MouseLeftButtonUp += (_, _) => ScrollToAndFlashReferencedMessage(item.MessageId);
            stack.Children.Add(row);
        }

        var scroll = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 160,
            Padding = new Thickness(0)
        };

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(238, 238, 238)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = alignRight ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = scroll,
            Tag = "bubbleReferences"
        };
        return border;
    }

    /// <summary>引用块最多约占对话区一半，且不超过气泡宽度的 70%。</summary>
    private double GetBubbleReferencesMaxWidth(Border bubble)
    {
        // The width source falls back from viewport width to actual width to ChatMessages width,
        // then to 400. For example, a viewport of 800 and a bubble of 500 give min(400, 350) =
        // 350, with a floor of 140.
        var vw = ChatScrollViewer.ViewportWidth;
        if (vw <= 1)
        {
            vw = ChatScrollViewer.ActualWidth;
        }
        if (vw <= 1)
        {
            vw = ChatMessages.ActualWidth;
        }
        if (vw <= 1)
        {
            vw = 400;
        }

        var bubbleW = bubble.ActualWidth;
        if (bubbleW <= 1)
        {
            bubbleW = bubble.MaxWidth;
        }
        if (bubbleW <= 1)
        {
            bubbleW = GetChatBubbleMaxWidth();
        }

        return Math.Max(140, Math.Min(vw * 0.5, bubbleW * 0.7));
    }

    private void ApplyBubbleReferencesMaxWidth(FrameworkElement refsBlock, Border bubble)
    {
        var blockMax = GetBubbleReferencesMaxWidth(bubble);
        refsBlock.MaxWidth = blockMax;

        // Children that are not a Border wrapping a TextBlock, such as separators, are left
        // unchanged. A blockMax of 350 gives rows a width of 326, with a floor of 100.
        if (refsBlock is not Border { Child: ScrollViewer { Content: Panel rowPanel } })
        {
            return;
        }

        foreach (var child in rowPanel.Children)
        {
            if (child is Border { Child: TextBlock tb })
            {
                // 内容区 = 引用块宽度减左右内边距(8+8)与滚动条预留。
                tb.MaxWidth = Math.Max(100, blockMax - 24);
            }
        }
    }

    /// <summary>
    /// The width is 78% of the viewport, capped so that at least InputAttachmentThumbEdge is left
    /// over, with a floor of 200. It is 360 while the scroll viewer is unmeasured.
    /// </summary>
    private double GetChatBubbleMaxWidth()
    {
        var viewportWidth = ChatScrollViewer.ViewportWidth;
        if (viewportWidth <= 1)
        {
            viewportWidth = ChatScrollViewer.ActualWidth;
        }
        if (viewportWidth <= 1)
        {
            return 360;
        }

        return Math.Max(200, Math.Min(viewportWidth * 0.78, viewportWidth - InputAttachmentThumbEdge));
    }

    private void ApplyChatBubbleMaxWidth(Border bubble, FrameworkElement row)
    {
        var maxWidth = GetChatBubbleMaxWidth();
        bubble.MaxWidth = maxWidth;
        // The row may be 40 px wider than the bubble, but no wider than the viewport minus 24 (at
        // least 240). When unmeasured, both limits equal maxWidth + 40.
        var viewportWidth = ChatScrollViewer.ViewportWidth > 1 ? ChatScrollViewer.ViewportWidth : ChatScrollViewer.ActualWidth;
        var rowLimit = viewportWidth > 1 ? Math.Max(240, viewportWidth - 24) : maxWidth + 40;
        row.MaxWidth = Math.Min(maxWidth + 40, rowLimit);

        // Text gets 30 px less than the bubble, with a floor of 120. Identity labels are skipped
        // so they keep their natural width.
        var textWidth = Math.Max(120, maxWidth - 30);
        foreach (var child in EnumerateDescendantTextElements(bubble))
        {
            var childTag = child.Tag as string;
            if (childTag is "identityUserLabel" or "identityAgentLabel")
            {
                continue;
            }

            child.MaxWidth = textWidth;
        }
    }

    /// <summary>
    /// A lazy recursive walk of the visual tree. It also descends into the templates of the text
    /// elements it yields, so their inner text parts are returned as well.
    /// </summary>
    private static IEnumerable<FrameworkElement> EnumerateDescendantTextElements(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock or System.Windows.Controls.TextBox)
            {
                yield return (FrameworkElement)child;
            }

            foreach (var nested in EnumerateDescendantTextElements(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Reapplies bubble and reference widths to every Grid row in ChatMessages, using the current
    /// viewport. Rows that are not Grids, or that have no bubble that can be found, are skipped.
    /// </summary>
    private void RefreshChatBubbleMaxWidths()
    {
        foreach (var child in ChatMessages.Children)
        {
            if (child is not Grid row)
            {
                continue;
            }

            var bubble = FindPrimaryMessageBubble(row);
            if (bubble is null)
            {
                continue;
            }

            ApplyChatBubbleMaxWidth(bubble, row);
            var refsBlock = FindBubbleReferencesBlock(row);
            if (refsBlock is not null)
            {
                ApplyBubbleReferencesMaxWidth(refsBlock, bubble);
            }
        }
    }

    private static FrameworkElement? FindBubbleReferencesBlock(FrameworkElement row)
    {
        foreach (var child in GetRowContentCandidates(row))
        {
            if (child is FrameworkElement { Tag: "bubbleReferences" } element)
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>
    /// 宿主 Grid 中可能为「侧栏 + 气泡」或「上角标条 + 气泡」；优先取带 Tag messageBubble 的 Border，
    /// 其次取非引用/操作栏、背景不透明的 Border，避免把侧操作栏当成气泡——否则
    /// MaxWidth 与对齐会被改坏，且操作条会与气泡挤在同一行「叠」出来。
    /// </summary>
    private static Border? FindPrimaryMessageBubble(FrameworkElement row)
    {
        // The first pass looks for the exact tag. GetRowContentCandidates descends only through
        // Panels, so the overlay slot inside the bubble Border is never visited. The transparent
        // sideSlot fails the opaque-background test.
        foreach (var child in GetRowContentCandidates(row))
        {
            if (child is Border { Tag: "messageBubble" } e)
            {
                return e;
            }
        }

        foreach (var child in GetRowContentCandidates(row))
        {
            if (child is not Border border)
            {
                continue;
            }

            var tag = border.Tag as string;
            if (tag is not null
                && (tag == "bubbleReferences" || tag == "bubbleReferenceRow" || tag == "bubbleActionBar"))
            {
                continue;
            }

            // A positive alpha rules out fully transparent colours, and the reference check also
            // excludes the shared Transparent brush.
            if (border.Background is System.Windows.Media.SolidColorBrush bgBrush
                && bgBrush.Color.A > 0 && bgBrush != System.Windows.Media.Brushes.Transparent)
            {
                return border;
            }
        }

        return FindMessageBubbleBorder(row);
    }

    /// <summary>从行容器起逐层遍历，返回其中所有 Panel 下的子孙元素。</summary>
    private static IEnumerable<UIElement> GetRowContentCandidates(FrameworkElement row)
    {
        // Stack-based traversal of Panel children only; it does not descend into Border or
        // ContentControl content. Because children are pushed and then popped, later siblings come
        // out first, so the Find helpers return the last matching element in child order. A row
        // that is not a Panel yields nothing.
        if (row is not Panel rowPanel)
        {
            yield break;
        }

        var stack = new Stack<UIElement>();
        foreach (UIElement child in rowPanel.Children)
        {
            stack.Push(child);
        }
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            yield return current;
            if (current is Panel p)
            {
                foreach (UIElement grand in p.Children)
                {
                    stack.Push(grand);
                }
            }
        }
    }

    /// <summary>
    /// The holder is returned empty, and WrapBubbleWithActions fills holder.Row once the row
    /// exists; delete reads it at click time and does nothing while it is null. Copy reads
    /// meta.Content when clicked, not when the bar is built. Buttons are added in the order copy,
    /// quote, bookmark, delete.
    /// </summary>
    private System.Windows.Controls.StackPanel CreateBubbleActionBar(ChatBubbleMeta meta, out RowHolder rowHolder)
    {
        var holder = new RowHolder();
        rowHolder = holder;
        var bar = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Tag = "bubbleActionBar",
            Background = System.Windows.Media.Brushes.Transparent
        };

        AddActionButton("📋", "复制", (_, _) => CopyChatMessageToClipboard(meta.Content));
        AddActionButton("↩", "引用", (_, _) => StartChatMessageReference(meta));
        AddActionButton("☆", "标记（即将支持）", (_, _) => BookmarkChatMessage(meta));
        AddActionButton("🗑", "删除", (_, _) =>
        {
            if (holder.Row is not null)
            {
                RemoveMessageRow(holder.Row);
            }
        });

        return bar;

        void AddActionButton(string content, string toolTip, RoutedEventHandler handler)
        {
            var button = CreateBubbleActionButton(content, toolTip);
            button.Click += handler;
            bar.Children.Add(button);
        }
    }

    /// <summary>
    /// A borderless grey button on a transparent background; the caller attaches the Click handler.
    /// </summary>
    private static Button CreateBubbleActionButton(string content, string toolTip)
    {
        var button = new Button
        {
            Content = content,
            ToolTip = toolTip,
            FontSize = 12,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(1, 0, 1, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136)),
            Opacity = 0.85
        };
        return button;
    }
}
