/*
 * Display states for an image job in the chat pane, from placeholder through loading to success or
 * failure.
 */
namespace Sydario.App.Workspace.Panes.Chat.Controls;

/// <summary>对话区图像作业的显示状态。</summary>
public enum ChatImageJobState
{
    Placeholder = 0,
    Loading = 1,
    Success = 2,
    Failed = 3,
}
