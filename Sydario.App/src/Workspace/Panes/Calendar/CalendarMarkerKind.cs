/*
 * Content kinds for calendar markers. Other is set to 99, which leaves the numbers in between free
 * for new kinds.
 */
namespace Sydario.App.Workspace.Panes.Calendar;

/// <summary>日历标记的内容类型。</summary>
public enum CalendarMarkerKind
{
    Task = 0,
    Memo = 1,
    Conversation = 2,
    AiDigest = 3,
    NotebookLink = 4,
    Other = 99,
}
