/*
 * Decides what Enter does in the chat input from the live Keyboard.Modifiers state, not from the
 * event's own modifiers. Plain Enter sends, Shift+Enter inserts a newline, and Enter with Control
 * or Alt matches neither rule.
 */
using System.Windows.Input;

namespace Sydario.App.Services;

/// <summary>
/// 默认聊天输入快捷键策略
/// </summary>
public sealed class DefaultChatInputShortcutPolicy : IChatInputShortcutPolicy
{
    /// <summary>
    /// 判断是否应该发送消息
    /// </summary>
    public bool ShouldSendMessage(KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return false;
        }

        return (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == ModifierKeys.None;
    }

    /// <summary>
    /// 判断是否应该插入新行
    /// </summary>
    public bool ShouldInsertNewline(KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return false;
        }

        // Shift must be held and neither Control nor Alt, so Shift+Alt+Enter returns false here,
        // and also false in ShouldSendMessage.
        return (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) == ModifierKeys.Shift &&
               (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == ModifierKeys.None;
    }
}
