/*
 * Code-behind for a warning banner whose one method shows or collapses the whole control and,
 * given non-blank text, replaces the message; null or blank text keeps the previous message.
 */
using System.Windows;

namespace Sydario.App.Workspace.Chrome;

public partial class RequiredModelsBanner
{
    public RequiredModelsBanner()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 更新警告内容与显隐。
    /// </summary>
    /// <param name="visible">True 时显示，False 时隐藏。</param>
    /// <param name="message">可选自定义警告文字。</param>
    public void SetWarning(bool visible, string? message = null)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            WarningText.Text = message;
        }
        Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
