/*
 * Combines several registered day-content providers while being a provider itself, so it can stand
 * wherever a single provider is expected.
 */
namespace Sydario.App.Workspace.Panes.Calendar;

/// <summary>汇总多个日历内容来源。</summary>
public interface ICalendarDayContentAggregator : ICalendarDayContentProvider
{
    void Register(ICalendarDayContentProvider provider);
}
