/*
 * Builds a fixed six-week month view for the calendar pane. The grid starts on the Sunday on or
 * before the first day of the shown month. Each of the 42 consecutive days becomes a
 * CalendarDayCell, with flags for the shown month, today, the past and the selection. Each cell
 * also gets any CalendarDayMarker list found for that date in the caller's dictionary.
 * GetDisplayRange separately gives the first and last day of the month itself, without the leading
 * or trailing days from neighbouring months.
 */
namespace Sydario.App.Workspace.Panes.Calendar;

/// <summary>把 42 格自然月网格的每一天渲染所需信息打包。</summary>
public sealed class CalendarDayCell
{
    /// <summary>当天的公历日期（本地时区）。</summary>
    public DateOnly Date { get; init; }

    /// <summary>日历显示用的日期数字（1-31）。</summary>
    public int DayNumber => Date.Day;

    /// <summary>是否属于展示月份内的日期（false = 上一月尾部 / 下一月头部的灰格）。</summary>
    public bool IsInDisplayMonth { get; init; }

    /// <summary>是否为今天（本地时区）。</summary>
    public bool IsToday { get; init; }

    /// <summary>是否为历史日期（早于今天）。</summary>
    public bool IsPast { get; init; }

    /// <summary>是否为当前选中的日期。</summary>
    public bool IsSelected { get; init; }

    /// <summary>日期定位键（yyyy-MM-dd），UI 用于高亮定位。</summary>
    public string Key => Date.ToString("yyyy-MM-dd");

    /// <summary>当天要在格内渲染的事件标记（仅 UI 渲染数据，不参与数据链）。</summary>
    public IReadOnlyList<CalendarDayMarker> Markers { get; init; } = Array.Empty<CalendarDayMarker>();
}

/// <summary>日历网格内某一天的事件标记。</summary>
public sealed class CalendarDayMarker
{
    /// <summary>
    /// 事件标记类型。
    /// </summary>
    public CalendarMarkerKind Kind { get; init; }

    /// <summary>事件标题或模块名，在标记或无障碍信息中使用。</summary>
    public string Title { get; init; } = "";

    /// <summary>颜色提示键，设计器将其映射为统一设计语言 token。</summary>
    public string? ColorHint { get; init; }

    /// <summary>源引用 ID，例如项目名+版本号或会议录制 ID。</summary>
    public string? SourceId { get; init; }

    /// <summary>系统标识，与 <see cref="SourceId"/> 共同构成外部事件的唯一身份。</summary>
    public string? SourceSystem { get; init; }

    /// <summary>来源时间精度（精确时刻 / 本地时间《附时区》/ 本地日期）。</summary>
    public CalendarTimePrecision TimePrecision { get; init; }

    /// <summary>
    /// 起始时间（精确时刻）。对本地日期或本地时间时刻留空。
    /// </summary>
    public DateTimeOffset? Start { get; init; }

    /// <summary>
    /// 结束时间（精确时刻）。对单时间点事件留空。
    /// </summary>
    public DateTimeOffset? End { get; init; }

    /// <summary>是否为跨越多天的对象。</summary>
    public bool SpansMultipleDays { get; init; }
}

/// <summary>按展示月份构建 42 格日历网格。</summary>
public static class CalendarMonthGridBuilder
{
    /// <summary>
    /// Seven columns by six rows. Six weeks always cover a month: at most 6 leading days plus 31
    /// month days is 37, which is within 42.
    /// </summary>
    public const int CellsPerMonth = 42;

    /// <summary>从展示月首日所在周的周日起产出 42 格。</summary>
    /// <param name="displayYear">展示月 4 位年。</param>
    /// <param name="displayMonth">展示月 1-12。</param>
    /// <param name="today">用户本地时区的「今天」。</param>
    /// <param name="selectedDate">当前选中日期（null 表示未选择）。</param>
    /// <param name="markersByDay">每一天的事件标记视图（UI-only，不参与数据链）。</param>
    public static IReadOnlyList<CalendarDayCell> Build(
        int displayYear,
        int displayMonth,
        DateOnly today,
        DateOnly? selectedDate = null,
        IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>? markersByDay = null)
    {
        // Only the month is checked here; a year outside DateOnly's range makes the DateOnly
        // constructor below throw instead.
        if (displayMonth is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(displayMonth));

        var monthFirst = new DateOnly(displayYear, displayMonth, 1);
        // DayOfWeek runs from Sunday = 0 to Saturday = 6, so this is the count of leading days
        // taken from the previous month. If the 1st is a Wednesday (3), the grid starts 3 days
        // earlier, on a Sunday.
        var startOffset = (int)monthFirst.DayOfWeek;
        var gridStart = monthFirst.AddDays(-startOffset);

        var cells = new List<CalendarDayCell>(capacity: CellsPerMonth);
        for (var i = 0; i < CellsPerMonth; i++)
        {
            // Consecutive days from gridStart, so the last cell is gridStart + 41 and usually
            // falls in the following month.
            var date = gridStart.AddDays(i);
            IReadOnlyList<CalendarDayMarker>? markers = null;
            // If the dictionary is null the lookup is skipped; if the date is missing, markers
            // stays null and becomes an empty array below.
            markersByDay?.TryGetValue(date, out markers);
            cells.Add(new CalendarDayCell
            {
                Date = date,
                IsInDisplayMonth = date.Year == displayYear && date.Month == displayMonth,
                IsToday = date == today,
                IsPast = date < today,
                IsSelected = selectedDate.HasValue && date == selectedDate.Value,
                Markers = markers ?? Array.Empty<CalendarDayMarker>()
            });
        }

        return cells;
    }

    public static (DateOnly GridStart, DateOnly GridEnd) GetDisplayRange(int displayYear, int displayMonth)
    {
        var monthFirst = new DateOnly(displayYear, displayMonth, 1);
        // Gives the last day of the month, leap years included; for February 2024 it yields the
        // 29th. These are the month's own bounds, not the grid's first and last cells.
        var monthLast = monthFirst.AddMonths(1).AddDays(-1);
        return (monthFirst, monthLast);
    }
}
