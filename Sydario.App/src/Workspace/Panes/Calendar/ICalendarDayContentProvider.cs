/*
 * Defines the contract the month pane uses to fetch per-date markers for a date range, with two
 * implementations: an empty provider that returns one shared read-only empty dictionary, and an
 * aggregator that queries registered providers in order and concatenates their markers per date.
 * Dates missing from a result are shown as having no content.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App.Workspace.Panes.Calendar;

/// <summary>
/// 日历日期格数据来源 provider。
/// 不同业务面板（待办、提醒、健康等）可注册任意实例来喂入自己的"标记"，
/// 日历控件只负责把标记渲染为小圆点 + 标题，不耦合具体业务。
/// </summary>
public interface ICalendarDayContentProvider
{
    /// <summary>
    /// 拉取指定月份（含上月尾 + 下月头，约 42 天）的标记数据。
    /// </summary>
    /// <param name="monthStart">月历网格最早日期（通常是上月尾）。</param>
    /// <param name="monthEnd">月历网格最晚日期（通常是下月头）。</param>
    /// <param name="cancellationToken">调用方取消令牌。</param>
    /// <returns>日期到标记列表的字典；缺失的日期按"无内容"渲染。</returns>
    Task<IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>> GetMarkersAsync(
        DateOnly monthStart,
        DateOnly monthEnd,
        CancellationToken cancellationToken = default);
}

/// <summary>没有任何 provider 时使用的空实现，保证月历可以"空"渲染而不报错。</summary>
public sealed class EmptyCalendarDayContentProvider : ICalendarDayContentProvider
{
    /// <summary>
    /// The same instance is returned on every call; the ReadOnlyDictionary wrapper keeps callers
    /// from adding to the shared empty map.
    /// </summary>
    private static readonly IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>> Empty =
        new ReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>(
            new Dictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>());

    public Task<IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>> GetMarkersAsync(
        DateOnly monthStart,
        DateOnly monthEnd,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Empty);
}

/// <summary>
/// 多 provider 聚合器：接收 0..n 个 <see cref="ICalendarDayContentProvider"/>，依次查询并合并。
/// 业务面板只需要拿到 <see cref="ICalendarDayContentAggregator"/> 就可以
/// 把自己的事件 provider 装进来，不必碰 DI 抽象。
/// </summary>
/// <remarks>
/// 按注册顺序逐个调用 provider，并为每个日期按注册顺序追加标记。
/// </remarks>
public sealed class CalendarDayContentAggregator : ICalendarDayContentAggregator, ICalendarDayContentProvider
{
    /// <summary>
    /// Registration order is both the query order and the order of markers within each date's list.
    /// </summary>
    private readonly List<ICalendarDayContentProvider> _providers = new();

    /// <summary>注册一个 provider。</summary>
    public void Register(ICalendarDayContentProvider provider)
    {
        // Null providers are rejected here, so GetMarkersAsync can call each entry without checks;
        // a provider registered twice is queried twice and its markers appear twice.
        ArgumentNullException.ThrowIfNull(provider);
        _providers.Add(provider);
    }

    public async Task<IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>> GetMarkersAsync(
        DateOnly monthStart,
        DateOnly monthEnd,
        CancellationToken cancellationToken = default)
    {
        if (_providers.Count == 0)
        {
            return await new EmptyCalendarDayContentProvider().GetMarkersAsync(
                monthStart,
                monthEnd,
                cancellationToken).ConfigureAwait(false);
        }

        var map = new Dictionary<DateOnly, List<CalendarDayMarker>>();

        foreach (var provider in _providers)
        {
            // Checked before each provider call, so a cancellation stops the loop between
            // providers.
            cancellationToken.ThrowIfCancellationRequested();
            var markers = await provider.GetMarkersAsync(
                monthStart,
                monthEnd,
                cancellationToken).ConfigureAwait(false);

            if (markers == null || markers.Count == 0)
            {
                continue;
            }

            foreach (var (date, list) in markers)
            {
                // Null or empty lists never create an entry, so every date in the result has at
                // least one marker.
                if (list == null || list.Count == 0) continue;
                if (!map.TryGetValue(date, out var bucket))
                {
                    bucket = new List<CalendarDayMarker>();
                    map[date] = bucket;
                }

                // If the first provider gives two markers for a date and the second gives one, the
                // bucket holds three, with the first provider's two first.
                bucket.AddRange(list);
            }
        }

        // 转换为只读接口返回（缺失日期由 View 自动按"空"处理）
        var result = new Dictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>(map.Count);
        // Rebuilt into a new dictionary because a map of List values cannot be returned as a map
        // of IReadOnlyList values; the lists themselves are not copied.
        foreach (var (date, bucket) in map)
        {
            result[date] = bucket;
        }

        return result;
    }
}
