/*
 * Shows the user's latest insight report, any pending new data and a history list, and lets the
 * user start or cancel a new analysis. The window resolves the insight service and user id once
 * from the application's container and reloads the overview when it loads. Three panels (overview,
 * running and report) are switched by ShowPanel. An analysis run streams progress onto the
 * dispatcher, and on success it shows the returned report and refreshes the overview. Report text
 * is parsed from the row's JSON, and the row's own fields are used if parsing fails.
 */
namespace Sydario.App;

using global::System.Linq;
using global::System.Text.Json;
using Sydario.App.Services;
using Sydario.App.Services.DataInsight;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// 诊断式数据分析窗口。
/// </summary>
public partial class DataInsightWindow : System.Windows.Window
{
    private readonly IDataInsightService _insight;
    private readonly global::System.String _userId;
    /// <summary>
    /// Holds a value only while an analysis runs. The finally block in StartAnalysis_Click disposes
    /// it and sets it back to null.
    /// </summary>
    private global::System.Threading.CancellationTokenSource? _runCts;
    /// <summary>
    /// Guards against a second click starting a parallel run while the async handler is still
    /// awaiting.
    /// </summary>
    private global::System.Boolean _running;

    public DataInsightWindow(global::System.Windows.Window owner)
    {
        InitializeComponent();
        Owner = owner;
        // This cast requires Application.Current to be App, and GetRequiredService throws if the
        // insight service is not registered.
        var app = (App)global::System.Windows.Application.Current;
        _insight = app.Services.GetRequiredService<IDataInsightService>();
        // The fallback applies only when the identity service or its UserId is null; an empty id
        // is passed through as is.
        _userId = app.Services.GetService<ILocalUserIdentityService>()?.UserId ?? "default_user";
        Loaded += async (_, _) => await ReloadOverviewAsync();
    }

    private async global::System.Threading.Tasks.Task ReloadOverviewAsync()
    {
        try
        {
            var uid = _userId;
            // The service call is moved off the UI thread. The await then resumes on the UI
            // thread, so the controls below can be set directly.
            var overview = await global::System.Threading.Tasks.Task.Run(() => _insight.GetOverviewAsync(uid));
            if (overview.LatestReport is not null)
            {
                LatestHeadlineText.Text = global::System.String.IsNullOrWhiteSpace(overview.LatestReport.Headline)
                    ? "（无标题）"
                    : overview.LatestReport.Headline;
                LatestMetaText.Text =
                    $"档位：{overview.LatestReport.FitTier} · {overview.LatestReport.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm} · " +
                    $"覆盖至 {overview.LatestReport.CoverageEnd.ToLocalTime():yyyy-MM-dd HH:mm} · {overview.LatestReport.BatchCount} 批";
            }
            else
            {
                LatestHeadlineText.Text = "尚未生成洞察。点击下方「开始分析」开启成长见证。";
                LatestMetaText.Text = "";
            }

            PendingText.Text = overview.HasPendingData
                ? $"距上次分析约有 {overview.PendingMessageEstimate} 条新消息，预计分 {overview.EstimatedBatches} 批完成。"
                : "暂无新的对话增量。仍可开始分析：将基于历史 rollup 刷新总览（若已有报告）。";

            var list = await global::System.Threading.Tasks.Task.Run(() => _insight.ListHistoryAsync(uid, 30));
            // Each history entry keeps its row, so a double-click can show that stored report
            // without another query.
            HistoryList.ItemsSource = list
                .Select(r => new HistoryItem
                {
                Report = r,
                    Title = $"{r.FitTier} · {r.Headline}",
                    Subtitle = $"{r.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm} · 批次 {r.BatchCount}"
                })
                .ToList();
        }
        catch (global::System.Exception ex)
        {
            // A failure in either query replaces the headline with the error text and leaves the
            // history list as it was.
            LatestHeadlineText.Text = "加载总览失败";
            LatestMetaText.Text = ex.Message;
        }
    }

    private async void StartAnalysis_Click(
        global::System.Object sender,
        global::System.Windows.RoutedEventArgs e)
    {
        if (_running) return;
        _running = true;
        _runCts = new global::System.Threading.CancellationTokenSource();
        ShowPanel(running: true);
        RunningProgress.IsIndeterminate = true;
        RunningStatusText.Text = "准备中…";

        // Progress drives the bar as follows. A "batch" phase with a known total makes the bar
        // determinate, and the Min clamp keeps it full if the batch count overruns; for example,
        // batch 7 of 5 shows as 5 of 5. "synthesize" and "done" fill the bar when a total is
        // known. Every other phase, including "batch" with a total of 0, makes the bar
        // indeterminate.
        global::System.IProgress<InsightProgress> progress = new DispatcherBackgroundProgress(
            Dispatcher,
            p =>
            {
                RunningStatusText.Text = p.Message;
                if (p.TotalBatches > 0 && p.Phase == "batch")
                {
                    RunningProgress.IsIndeterminate = false;
                    RunningProgress.Maximum = p.TotalBatches;
                    RunningProgress.Value = global::System.Math.Min(p.CurrentBatch, p.TotalBatches);
                }
                else if (p.Phase is "synthesize" or "done")
                {
                    RunningProgress.IsIndeterminate = false;
                    if (p.TotalBatches > 0)
                    {
                        RunningProgress.Maximum = p.TotalBatches;
                        RunningProgress.Value = p.TotalBatches;
                    }
                }
                else
                    RunningProgress.IsIndeterminate = true;
            });

        try
        {
            // The report panel stays visible after a successful run, because ReloadOverviewAsync
            // refreshes the overview data without switching panels.
            var row = await _insight.RunAnalysisAsync(_userId, progress, _runCts.Token);
            ShowReport(row);
            await ReloadOverviewAsync();
        }
        catch (global::System.OperationCanceledException)
        {
            global::System.Windows.MessageBox.Show(this, "已取消分析。已完成的批次摘要会保留，下次可继续消化增量。",
                "数据分析", global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Information);
            // After a cancellation the overview is reloaded; after any other failure (below) it is
            // shown without reloading.
            ShowPanel(overview: true);
            await ReloadOverviewAsync();
        }
        catch (global::System.Exception ex)
        {
            global::System.Windows.MessageBox.Show(this, ex.Message, "分析失败",
                global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Warning);
            ShowPanel(overview: true);
        }
        finally
        {
            _running = false;
            _runCts?.Dispose();
            _runCts = null;
        }
    }

    private void CancelAnalysis_Click(
        global::System.Object sender,
        global::System.Windows.RoutedEventArgs e)
    {
        // Does nothing when no run is active, because the finally block has already cleared the
        // token source.
        _runCts?.Cancel();
    }

    private void HistoryList_DoubleClick(
        global::System.Object sender,
        global::System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with no selected entry is ignored.
        if (HistoryList.SelectedItem is not HistoryItem item) return;
        ShowReport(item.Report);
    }

    private void BackToOverview_Click(
        global::System.Object sender,
        global::System.Windows.RoutedEventArgs e)
    {
        ShowPanel(overview: true);
    }

    private async void RefreshOverview_Click(
        global::System.Object sender,
        global::System.Windows.RoutedEventArgs e)
    {
        await ReloadOverviewAsync();
    }

    private void Close_Click(
        global::System.Object sender,
        global::System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Only panels whose flag is true are visible, so calling this with no arguments hides all
    /// three. The start button is disabled only while the running panel is shown.
    /// </summary>
    private void ShowPanel(global::System.Boolean overview = false, global::System.Boolean running = false, global::System.Boolean report = false)
    {
        OverviewPanel.Visibility = overview ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;
        RunningPanel.Visibility = running ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;
        ReportPanel.Visibility = report ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;
        StartAnalysisButton.IsEnabled = !running;
    }

    private void ShowReport(Sydario.PostgreSQL.Models.InsightReportRow row)
    {
        InsightReportPayload? payload = null;
        try
        {
            // Property names match case-insensitively. A parse failure leaves payload null, so the
            // fields below use the row's headline and tier and leave the sections blank.
            payload = JsonSerializer.Deserialize<InsightReportPayload>(row.ReportJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch { /* fallback below */ }

        ReportHeadline.Text = payload?.Headline ?? row.Headline;
        ReportFitTier.Text = "相处档位：" + (payload?.FitTier ?? row.FitTier);
        ReportDelta.Text = payload?.DeltaVsLast ?? "";

        ReportUser.Text = payload?.UserSection ?? "";
        ReportAssistant.Text = payload?.AssistantSection ?? "";
        ReportChat.Text = payload?.ChatSection ?? "";
        ReportKnowledge.Text = payload?.KnowledgeSection ?? "";
        ReportShell.Text = payload?.ShellSection ?? "";

        // Suggestions are numbered from 1; for example, ["a","b"] becomes "1. a" and "2. b" on
        // separate lines.
        ReportSuggestions.Text = payload?.Suggestions is { Count: > 0 }
            ? global::System.String.Join("\n", payload.Suggestions.Select((s, i) => $"{i + 1}. {s}"))
            : "（无）";

        // A trend of "up" or "down" gets an up or down arrow; any other value, including null,
        // gets a right arrow.
        ReportDimensions.ItemsSource = (payload?.Dimensions ?? [])
            .Select(d => $"{(d.Trend == "up" ? "↑" : d.Trend == "down" ? "↓" : "→")} {d.Name}：{d.Note}")
            .ToList();

        ShowPanel(report: true);
    }

    private sealed class HistoryItem
    {
        public required Sydario.PostgreSQL.Models.InsightReportRow Report { get; init; }
        public string Title { get; init; } = "";
        public string Subtitle { get; init; } = "";
    }

    /// <summary>
    /// Report returns immediately and queues the action on the window's dispatcher at Background
    /// priority, so the handler can touch controls no matter which thread the analysis reports
    /// from.
    /// </summary>
    private sealed class DispatcherBackgroundProgress : global::System.IProgress<InsightProgress>
    {
        private readonly global::System.Windows.Threading.Dispatcher _dispatcher;
        private readonly global::System.Action<InsightProgress> _action;

        public DispatcherBackgroundProgress(
            global::System.Windows.Threading.Dispatcher dispatcher,
            global::System.Action<InsightProgress> action)
        {
            _dispatcher = dispatcher;
            _action = action;
        }

        public void Report(InsightProgress value)
        {
            _dispatcher.BeginInvoke(
                new global::System.Action(() => _action(value)),
                global::System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
