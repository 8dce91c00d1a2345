/*
 * Lists the current user's recent shell command runs, up to 100 fetched from the run store for the
 * identity service's user id. The list is loaded when the window loads and again on refresh. Each
 * record becomes a RunListItem with display strings already formatted: local creation time,
 * command cut to 80 characters, and Chinese labels for known statuses and sources. Double-clicking
 * or the details button opens the selected run in one ShellCommandDetailWindow, which is reused
 * while it is loaded and closed together with this window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Sydario.App.Services;
using Sydario.App.Utils;
using Sydario.IntelligentRouting.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App;

/// <summary>
/// 指令执行历史（只读列表，按当前用户，最近 100 条）。
/// </summary>
public partial class ShellCommandHistoryWindow : Window
{
    // 详情窗口单例：多次双击复用而不是反复开关
    private ShellCommandDetailWindow? _detailWindow;

    public ShellCommandHistoryWindow(Window? owner = null)
    {
        InitializeComponent();
        Owner = owner;
        // Loads once on open; Refresh_Click runs the same method again.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void OpenDetail_Click(object sender, RoutedEventArgs e) => OpenSelectedDetail();

    private void RunsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedDetail();

    private async Task RefreshAsync()
    {
        try
        {
            if (System.Windows.Application.Current is not App app)
            {
                return;
            }
            var store = app.Services.GetService<IShellCommandRunStore>();
            if (store == null)
            {
                // Clearing ItemsSource keeps stale rows from staying visible under the "not ready"
                // message.
                RunsList.ItemsSource = null;
                EmptyText.Text = "运行历史服务未就绪。";
                EmptyText.Visibility = Visibility.Visible;
                CountText.Text = "共 0 条";
                return;
            }
            var identity = app.Services.GetService<ILocalUserIdentityService>();
            // Falls back to "default_user" when there is no identity service, the same fallback
            // the execute window uses for new runs.
            var userId = identity?.UserId ?? "default_user";

            // 100 is the row limit passed to the store; rows keep the order the store returns.
            var records = await store.ListByUserAsync(userId, 100);
            var items = records.Select(RunListItem.From).ToList();

            RunsList.ItemsSource = items;
            // The empty text is visible only with zero rows, and its wording is reset because the
            // error and missing-service paths overwrite it.
            EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = "暂无执行记录。";
            CountText.Text = $"共 {items.Count} 条";
            Title = items.Count > 0 ? $"指令历史（{items.Count}）" : "指令历史";
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "加载指令历史失败");
            // On failure, rows from an earlier successful load stay in RunsList.
            EmptyText.Text = "加载失败: " + ex.Message;
            EmptyText.Visibility = Visibility.Visible;
            CountText.Text = "";
        }
    }

    private void OpenSelectedDetail()
    {
        // The button and the double-click share this check, so both need a selected row.
        if (RunsList.SelectedItem is not RunListItem item)
        {
            MessageBox.Show("请先选择一条记录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenDetail(item.Id);
    }

    private void OpenDetail(Guid runId)
    {
        try
        {
            if (_detailWindow != null && _detailWindow.IsLoaded)
            {
                // The task is discarded; LoadAsync catches its own exceptions and shows them in
                // the detail window.
                _ = _detailWindow.LoadAsync(runId);
                _detailWindow.Activate();
                return;
            }
            // Passing the id makes the new window load the run on its own Loaded event.
            _detailWindow = new ShellCommandDetailWindow(this, runId);
            // Clearing the reference on close makes the next open create a fresh window.
            _detailWindow.Closed += (_, _) => _detailWindow = null;
            _detailWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"打开详情失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // Closing the history also closes its detail window; any exception is ignored so
            // base.OnClosed still runs.
            _detailWindow?.Close();
        }
        catch
        {
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// 列表展示用的轻量视图模型：把时间/状态/来源做预格式化。
    /// </summary>
    private sealed class RunListItem
    {
        /// <summary>
        /// Id is what OpenDetail uses to reload the full record; the other properties are display
        /// text only.
        /// </summary>
        public Guid Id { get; init; }
        public string TimeText { get; init; } = "";
        public string CommandSummary { get; init; } = "";
        public string ExitCodeText { get; init; } = "";
        public string StatusText { get; init; } = "";
        public string SourceText { get; init; } = "";

        public static RunListItem From(ShellCommandRunRecord r)
        {
            // Same rule as the detail window: only UTC values are converted to local time.
            var localTime = r.CreatedAt.Kind == DateTimeKind.Utc ? r.CreatedAt.ToLocalTime() : r.CreatedAt;
            var cmd = r.Command ?? "";
            // 单行摘要：避免列表过高；完整命令在详情窗口看
            if (cmd.Length > 80)
            {
                // Example: a 100-character command becomes its first 80 characters plus "…", 81
                // characters in all.
                cmd = cmd.Substring(0, 80) + "…";
            }
            return new RunListItem
            {
                Id = r.Id,
                TimeText = localTime.ToString("yyyy-MM-dd HH:mm:ss"),
                CommandSummary = cmd,
                ExitCodeText = r.ExitCode?.ToString() ?? "—",
                StatusText = FormatStatus(r.Status),
                SourceText = FormatSource(r.TriggerSource)
            };
        }

        /// <summary>
        /// Matching ignores case, so "TIMED_OUT" shows as 超时; an unknown status is shown unchanged,
        /// and a null status shows as "—".
        /// </summary>
        private static string FormatStatus(string status) => (status ?? "").ToLowerInvariant() switch
        {
            "running" => "运行中",
            "completed" => "完成",
            "failed" => "失败",
            "cancelled" => "已取消",
            "timed_out" => "超时",
            "rejected" => "已拒绝",
            _ => status ?? "—"
        };

        /// <summary>
        /// Known sources get labels; anything else shows as given, and a blank source shows as "—".
        /// </summary>
        private static string FormatSource(string? source) => (source ?? "").ToLowerInvariant() switch
        {
            "ai_chat" => "AI 对话",
            "quick_tool" => "快捷工具",
            _ => string.IsNullOrWhiteSpace(source) ? "—" : source!
        };
    }
}
