/*
 * Month-calendar pane that keeps a displayed year and month, today's date and an optional selected
 * date, and rebuilds its day cells whenever one of these changes. Every path (arrows, month
 * picker, today button, cell click, expand, timer) updates that state first and then calls
 * RefreshGridAsync, which fetches markers for the grid's date range and refills the bound cell
 * collection. The provider is resolved once on the first Loaded. A one-minute timer runs only
 * while the pane is expanded, so today's date stays current across midnight.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App.Workspace.Panes.Calendar;

/// <summary>
/// 工作台侧栏顶部月历面板：
/// - 默认收起，展开后展示 6×7 月历网格；
/// - 月份切换（左右箭头 + 标题点击的年月选择器），点 X 关闭；
/// - 日期格支持今日高亮、选中日期高亮、可选内容标记（点 / 角标）。
/// </summary>
/// <remarks>
/// 跨面板通讯：
/// <list type="bullet">
/// <item>日期格内容（任务/日程/提醒等）通过 <see cref="ICalendarDayContentProvider"/>
///       从 DI 容器解析；本控件只消费 markers 渲染，不知道具体来源。</item>
/// <item>需要让其他面板自由搭载日历事件标记时，注册 <c>ICalendarDayContentAggregator</c>，
///       把多个 provider 的标记合并为 <c>GetMarkersAsync</c> 的返回值。</item>
/// </list>
/// </remarks>
public partial class CalendarMonthPane : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Bound as the grid's ItemsSource in the constructor; RefreshGridAsync clears and refills it,
    /// so the binding itself never has to be reset.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<CalendarDayCell> _days = new();

    /// <summary>
    /// Started and stopped only through StartTodaySync and StopTodaySync, whose IsEnabled checks
    /// make repeated calls harmless; stopped on collapse and on Unloaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _todaySyncTimer;

    /// <summary>
    /// 标记当前是否展开（折叠状态下隐藏月份标题与网格，仅保留顶部条）。
    /// </summary>
    private bool _expanded;
    /// <summary>
    /// The displayed month is held as separate year and month numbers, always set together; the day
    /// is implicitly the 1st.
    /// </summary>
    private int _displayYear;
    private int _displayMonth;
    /// <summary>
    /// Passed to the grid builder for highlighting and compared against the clock in
    /// SyncTodayAndRefreshAsync to detect a day change.
    /// </summary>
    private DateOnly _today;

    /// <summary>当前选中日期（仅在前端高亮与回调，不主动驱动内容面板）。</summary>
    private DateOnly? _selectedDate;
    /// <summary>
    /// Set while the code itself changes the picker's DisplayMode or DisplayDate, so
    /// DisplayModeChanged ignores those changes instead of reading them as a user's month pick.
    /// </summary>
    private bool _suppressMonthPickerCallback;

    /// <summary>当前生效的内容提供方（来自 DI 容器）。</summary>
    private ICalendarDayContentProvider? _contentProvider;

    /// <summary>控件 Loaded 后只做一次性初始化。</summary>
    private bool _initialized;

    public CalendarMonthPane()
    {
        InitializeComponent();
        DayCellsItemsControl.ItemsSource = _days;

        // 默认展示当月
        DateTime now = DateTime.Today;
        _displayYear = now.Year;
        _displayMonth = now.Month;
        _today = DateOnly.FromDateTime(now);

        _todaySyncTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1),
        };
        // DispatcherTimer raises Tick on the UI thread, so the refresh it starts can modify the
        // bound collection directly.
        _todaySyncTimer.Tick += async (_, _) => await SyncTodayAndRefreshAsync();
    }

    // ─────────────────────────────────────────────────────────────
    // Loaded / Unloaded
    // ─────────────────────────────────────────────────────────────

    private void CalendarMonthPane_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loaded can fire again when the control re-enters the visual tree; the flag limits the
        // provider lookup and first refresh to one run.
        if (_initialized) return;
        _initialized = true;

        // 优先用 DI 容器里注册的 provider；
        // 容器里没有时用空 provider 兜底（保证无依赖环境下控件也能正常展示）。
        App? app = System.Windows.Application.Current as App;
        if (app is not null)
        {
            // GetService returns null when nothing is registered, and the next check then installs
            // the empty provider.
            _contentProvider = app.Services.GetService<ICalendarDayContentProvider>();
        }

        if (_contentProvider is null)
        {
            _contentProvider = new EmptyCalendarDayContentProvider();
        }

        UpdateMonthLabel();
        _ = RefreshGridAsync();
    }

    private void CalendarMonthPane_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Unloaded does not reset _initialized, so a later Loaded skips setup, and the timer
        // restarts only on the next expand.
        StopTodaySync();
    }

    // ─────────────────────────────────────────────────────────────
    // 折叠 / 展开
    // ─────────────────────────────────────────────────────────────

    private void CalendarExpandToggle_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _expanded = CalendarExpandToggle.IsChecked == true;

        CalendarBodyPanel.Visibility = _expanded
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        // 展开时箭头朝上（提示"点击收起"），折叠时朝下（提示"点击展开"）
        CalendarExpandToggle.Content = _expanded ? "▴ 收起" : "▾ 展开";
        CalendarExpandToggle.ToolTip = _expanded ? "收起日历" : "展开日历";

        // 展开 / 折叠时切换圆角：折叠 = 完整圆角；展开 = 仅顶部圆角（与下方网格衔接）
        CalendarHeaderBorder.CornerRadius = _expanded
            ? new CornerRadius(8, 8, 0, 0)
            : new CornerRadius(8);
        // 展开后顶部分隔线收尾，折叠时去掉
        CalendarHeaderBorder.BorderThickness = _expanded
            ? new Thickness(0, 0, 0, 1)
            : new Thickness(0);

        if (_expanded)
        {
            // With _expanded now true, SyncTodayAndRefreshAsync always rebuilds the grid, so
            // expanding shows fresh cells before the timer starts.
            _ = SyncTodayAndRefreshAsync();
            StartTodaySync();
        }
        else
        {
            // Collapsing also closes the month picker so that it does not stay open while the grid
            // is hidden.
            CloseMonthPicker();
            StopTodaySync();
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 月份切换
    // ─────────────────────────────────────────────────────────────

    private void PrevMonth_Click(object sender, System.Windows.RoutedEventArgs e) => ShiftMonth(-1);

    private void NextMonth_Click(object sender, System.Windows.RoutedEventArgs e) => ShiftMonth(1);

    private void ShiftMonth(int delta)
    {
        // Stepping from the 1st avoids day overflow, and AddMonths carries the year: month 12 with
        // delta +1 gives month 1 of the next year, and month 1 with delta -1 gives month 12 of the
        // year before.
        var shifted = new DateTime(_displayYear, _displayMonth, 1).AddMonths(delta);
        _displayYear = shifted.Year;
        _displayMonth = shifted.Month;

        UpdateMonthLabel();
        _ = RefreshGridAsync();
    }

    // ───── 月份选择器（标题点击 → Calendar popup）─────

    private void MonthLabel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Keeps DisplayModeChanged from reacting to the programmatic setup below; reset in finally
        // so an exception cannot leave callbacks disabled.
        _suppressMonthPickerCallback = true;
        try
        {
            // 每次打开都进入年视图（月份列表），方便快速选月
            MonthPickerCalendar.DisplayMode = System.Windows.Controls.CalendarMode.Year;
            MonthPickerCalendar.DisplayDate = new DateTime(_displayYear, _displayMonth, 1);
        }
        finally
        {
            _suppressMonthPickerCallback = false;
        }

        MonthPickerPopup.IsOpen = true;
    }

    private void CloseMonthPicker_Click(object sender, System.Windows.RoutedEventArgs e) => CloseMonthPicker();

    private void CloseMonthPicker()
    {
        MonthPickerPopup.IsOpen = false;
    }

    /// <summary>"回到此刻"按钮 → 跳转到本月 + 选中今日 + 关闭选择器。</summary>
    private void GoToToday_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        CloseMonthPicker();

        // Re-reads the clock instead of trusting _today, so the button also picks up a date change
        // the timer has not seen, for example while the pane was collapsed.
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        _today = today;
        _displayYear = today.Year;
        _displayMonth = today.Month;
        _selectedDate = today;

        UpdateMonthLabel();
        _ = RefreshGridAsync();
    }

    /// <summary>
    /// 「年 → 月」进入月视图后用户选中某月 → 应用该月为当前展示月，
    /// 关闭选择器，并把 Calendar 切回年视图待下次打开。
    /// </summary>
    private void MonthPickerCalendar_DisplayModeChanged(object sender, System.Windows.Controls.CalendarModeChangedEventArgs e)
    {
        if (_suppressMonthPickerCallback)
        {
            return;
        }

        // 只在从年视图切到月视图（即用户选中了某个月）时应用选择。
        if (e.NewMode == System.Windows.Controls.CalendarMode.Month
            && e.OldMode == System.Windows.Controls.CalendarMode.Year)
        {
            ApplyPickerMonth(MonthPickerCalendar.DisplayDate);
            CloseMonthPicker();

            // 关闭选择器后重置为年视图，下次打开仍然先看到月份列表
            _suppressMonthPickerCallback = true;
            try
            {
                MonthPickerCalendar.DisplayMode = System.Windows.Controls.CalendarMode.Year;
            }
            finally
            {
                _suppressMonthPickerCallback = false;
            }
        }
    }

    private void ApplyPickerMonth(DateTime date)
    {
        _displayYear = date.Year;
        _displayMonth = date.Month;
        UpdateMonthLabel();
        _ = RefreshGridAsync();
    }

    // ─────────────────────────────────────────────────────────────
    // 日期格交互
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 鼠标抬起即视作点击：XAML 模板里 Border 监听 MouseLeftButtonUp，
    /// 拿到的 sender 是被点击的 Border，Tag 是对应 CalendarDayCell。
    /// </summary>
    private void DayCell_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not CalendarDayCell cell)
        {
            return;
        }

        // Selecting only moves the highlight and does not change the displayed month, even for a
        // cell from a neighbouring month; the whole grid is rebuilt so the old selection loses its
        // highlight.
        _selectedDate = cell.Date;
        _ = RefreshGridAsync();
    }

    // ─────────────────────────────────────────────────────────────
    // 内部刷新
    // ─────────────────────────────────────────────────────────────

    private void UpdateMonthLabel()
    {
        CalendarMonthLabel.Text = $"{_displayYear}年{_displayMonth}月";
    }

    /// <summary>
    /// 把"今日"同步到系统当前时间，避免驻留导致"今日"过期；
    /// 同时保留当前展示月与选中日。
    /// </summary>
    private async System.Threading.Tasks.Task SyncTodayAndRefreshAsync()
    {
        DateOnly now = DateOnly.FromDateTime(DateTime.Today);
        bool todayChanged = now != _today;
        _today = now;

        // While expanded, each tick refreshes even if the day is unchanged, so markers are fetched
        // again every minute; while collapsed, only a day change causes a refresh.
        if (todayChanged || _expanded)
        {
            await RefreshGridAsync();
        }
    }

    private async System.Threading.Tasks.Task RefreshGridAsync()
    {
        ICalendarDayContentProvider provider = _contentProvider ?? new EmptyCalendarDayContentProvider();

        // Markers are requested for the range the grid builder reports, so the provider sees the
        // same dates the cells will show.
        var (monthStart, monthEnd) = CalendarMonthGridBuilder.GetDisplayRange(_displayYear, _displayMonth);

        IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>> markers;
        try
        {
            markers = await provider.GetMarkersAsync(monthStart, monthEnd);
        }
        catch
        {
            // Any provider exception is swallowed and the grid is drawn without markers instead of
            // not being drawn at all.
            markers = new Dictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>();
        }

        var building = CalendarMonthGridBuilder.Build(
            _displayYear,
            _displayMonth,
            _today,
            _selectedDate,
            markers);

        // The collection is replaced only after the markers arrive, so the old cells stay visible
        // during the fetch.
        _days.Clear();
        foreach (var cell in building)
        {
            _days.Add(cell);
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 今日自动跨日同步
    // ─────────────────────────────────────────────────────────────

    private void StartTodaySync()
    {
        if (!_todaySyncTimer.IsEnabled)
        {
            _todaySyncTimer.Start();
        }
    }

    private void StopTodaySync()
    {
        if (_todaySyncTimer.IsEnabled)
        {
            _todaySyncTimer.Stop();
        }
    }
}
