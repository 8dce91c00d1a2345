/*
 * Whether a marker covers a whole day, a point in time, or a span of dates.
 */
namespace Sydario.App.Workspace.Panes.Calendar;

/// <summary>日历标记的时间精度。</summary>
public enum CalendarTimePrecision
{
    AllDay = 0,
    DateTime = 1,
    DateRange = 2,
}
