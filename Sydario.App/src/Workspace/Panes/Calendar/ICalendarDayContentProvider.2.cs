/*
 * Returns calendar markers for the days from monthStart to monthEnd. The markers are grouped into
 * a read-only list under each DateOnly key, and the call supports cancellation.
 */
namespace Sydario.App.Workspace.Panes.Calendar;

/// <summary>按月份区间提供每日标记。</summary>
public interface ICalendarDayContentProvider
{
    Task<IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>> GetMarkersAsync(
        DateOnly monthStart,
        DateOnly monthEnd,
        CancellationToken cancellationToken = default);
}
