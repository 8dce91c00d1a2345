/*
 * Decides, from a key event in the chat input box, whether the key sends the message or inserts a
 * newline.
 */
using System.Windows.Input;

namespace Sydario.App.Services
{
    /// <summary>
    /// 对话输入框快捷键策略
    /// </summary>
    public interface IChatInputShortcutPolicy
    {
        bool ShouldSendMessage(KeyEventArgs e);

        bool ShouldInsertNewline(KeyEventArgs e);
    }
}
