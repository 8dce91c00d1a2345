/*
 * Drives a performance side panel. On Loaded it builds a PerformanceMonitoringService from the
 * application's service container and subscribes to the static
 * OllamaInferenceManager.CallCompleted event; on Unloaded it detaches that event and disposes the
 * service. Metrics pushed by the service and timing snapshots from model calls are marshaled to
 * the dispatcher before they touch controls. A toggle starts and stops periodic sampling and
 * decides whether the collapsible metrics panel may show, and a benchmark button runs a one-off
 * test and prints its result. When a required service is missing, the service stays null and the
 * monitoring and benchmark handlers return without acting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sydario.App.Services;
using Sydario.App.Utils;
using Microsoft.Extensions.DependencyInjection;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.App.Workspace.Panes.Perf;

/// <summary>性能监控面板：GPU/内存、推理耗时、优化建议、基准测试。</summary>
public partial class PerfMonitorPane : UserControl
{
    private PerformanceMonitoringService? _performanceService;
    private bool _isMonitoring;
    /// <summary>
    /// Records whether the user asked to expand the metrics panel. The panel shows only while
    /// monitoring is also on, and this flag is reset to collapsed whenever monitoring is switched
    /// either way.
    /// </summary>
    private bool _perfMetricsExpanded;

    public PerfMonitorPane()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            InitializePerformanceMonitoring();
            // 订阅全局推理耗时事件（只读快照，不碰全局参数）。
            OllamaInferenceManager.CallCompleted += OnModelCallCompleted;
            UpdatePerfMetricsExpandUi();
        };
        Unloaded += (_, _) =>
        {
            // Detaching matters because a static event would otherwise keep holding this pane
            // after it leaves the tree. The service is then disposed and nulled, so a later Loaded
            // builds a fresh one.
            OllamaInferenceManager.CallCompleted -= OnModelCallCompleted;
            DisposeMonitoring();
        };
    }

    /// <summary>模型调用完成 → 在侧边栏"推理耗时"行展示本次快照（Prefill/Decode/加载分解）。</summary>
    private void OnModelCallCompleted(ModelCallTimingSnapshot snap)
    {
        // BeginInvoke queues the update without blocking the thread that raised the event, and any
        // formatting or control error is ignored.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                ModelTimingText.Text =
                    $"{snap.Scenario} · {snap.Model}\n" +
                    $"加载 {snap.LoadMs:F0}ms · Prefill {snap.PrefillMs:F0}ms · Decode {snap.DecodeMs:F0}ms · 墙钟 {snap.WallClockMs}ms · keep_alive={snap.KeepAlive}";
            }
            catch { /* ignore */ }
        }));
    }

    /// <summary>从应用服务容器创建性能监控服务。</summary>
    private void InitializePerformanceMonitoring()
    {
        // Guards against building a second service if Loaded fires again before Unloaded; each
        // early return below leaves the field null.
        if (_performanceService != null) return;

        try
        {
            var app = Application.Current as App;
            if (app == null) return;

            var ollamaService = app.Services.GetService<WslContainerd.Ollama.IOllamaService>();
            var runtime = app.Services.GetService<WslContainerd.Net.Abstractions.IWslContainerdRuntime>();
            var logger = app.Services.GetService<IWslContainerdLogger>();

            // All three services are required; if any one is unregistered, monitoring stays
            // unavailable instead of throwing.
            if (ollamaService == null || runtime == null || logger == null) return;

            _performanceService = new PerformanceMonitoringService(ollamaService, runtime, logger);
            _performanceService.MetricsUpdated += OnMetricsUpdated;
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "初始化性能监控服务失败");
        }
    }

    private void OnMetricsUpdated(object? sender, PerformanceMetrics metrics)
    {
        // Unlike the timing handler, Invoke blocks the service's raising thread until the UI has
        // been updated, and errors are logged rather than passed back to the service.
        Dispatcher.Invoke(() =>
        {
            try { UpdatePerformanceUI(metrics); }
            catch (Exception ex) { StartupLogger.LogError(ex, "更新性能UI失败"); }
        });
    }

    private void UpdatePerformanceUI(PerformanceMetrics metrics)
    {
        GpuUsageText.Text = $"{metrics.GpuUsage:F1}%";
        GpuUsageBar.Value = metrics.GpuUsage;
        GpuDetailText.Text = $"{metrics.GpuName} | 温度: {metrics.GpuTemperature}";

        MemoryUsageText.Text = $"{metrics.SystemMemoryTotal:F1}GB";
        MemoryUsageBar.Value = metrics.SystemMemoryUsage;
        SystemMemoryText.Text = $"系统: {metrics.SystemMemoryUsed:F1}/{metrics.SystemMemoryTotal:F1}GB";
        GpuMemoryText.Text = $"显存: {metrics.GpuMemoryUsed:F1}/{metrics.GpuMemoryTotal:F1}GB";

        ProcessingSpeedText.Text = $"{metrics.ProcessingSpeed:F1} tokens/s";
        LatencyText.Text = $"{metrics.AverageLatency:F0} ms";

        ServiceStatusText.Text = metrics.ActiveContainers > 0 ? "服务运行正常" : "部分服务未启动";
        ActiveContainersText.Text = $"{metrics.ActiveContainers} 容器";

        // The metric fields are written first, so they update even when no suggestions can be
        // computed. The suggestions panel is hidden whenever the service returns none.
        if (_performanceService == null) return;

        var suggestions = _performanceService.GetOptimizationSuggestions(metrics);
        if (suggestions.Any())
        {
            SuggestionsText.Text = string.Join("\n", suggestions.Select(s => "• " + s.Description));
            SuggestionsPanel.Visibility = Visibility.Visible;
        }
        else
        {
            SuggestionsPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void MonitoringToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_performanceService == null) return;

        try
        {
            _isMonitoring = !_isMonitoring;

            if (_isMonitoring)
            {
                // Starts periodic sampling with an interval argument of 2000. The expand toggle
                // reappears in its collapsed state each time monitoring starts.
                _performanceService.StartMonitoring(2000);
                MonitoringToggle.Content = "⏸️";
                MonitoringToggle.ToolTip = "暂停实时监控";
                PerfMetricsExpandToggle.Visibility = Visibility.Visible;
                _perfMetricsExpanded = false;
                PerfMetricsExpandToggle.IsChecked = false;
                UpdatePerfMetricsExpandUi();
            }
            else
            {
                _performanceService.StopMonitoring();
                MonitoringToggle.Content = "▶️";
                MonitoringToggle.ToolTip = "开启实时监控";
                PerfMetricsExpandToggle.Visibility = Visibility.Collapsed;
                _perfMetricsExpanded = false;
                PerfMetricsExpandToggle.IsChecked = false;
                UpdatePerfMetricsExpandUi();
            }
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "切换性能监控失败");
        }
    }

    private void PerfMetricsExpandToggle_Click(object sender, RoutedEventArgs e)
    {
        _perfMetricsExpanded = PerfMetricsExpandToggle.IsChecked == true;
        UpdatePerfMetricsExpandUi();
    }

    private void UpdatePerfMetricsExpandUi()
    {
        // The panel is shown only when both flags are true. In that state the header's bottom
        // corners become square and a 1-unit bottom border is drawn; otherwise all corners are
        // rounded at 8 and the border is removed.
        var expandIndicators = _isMonitoring && _perfMetricsExpanded;
        PerfMetricsPanel.Visibility = expandIndicators ? Visibility.Visible : Visibility.Collapsed;
        PerfMetricsExpandToggle.Content = _perfMetricsExpanded ? "▴ 收起指标" : "▾ 展开指标";
        PerfMetricsExpandToggle.ToolTip = _perfMetricsExpanded ? "收起实时监控指标" : "展开实时监控指标";
        PerfMonitorHeaderBorder.CornerRadius = expandIndicators
            ? new CornerRadius(8, 8, 0, 0)
            : new CornerRadius(8);
        PerfMonitorHeaderBorder.BorderThickness = expandIndicators
            ? new Thickness(0, 0, 0, 1)
            : new Thickness(0);
    }

    /// <summary>
    /// Because this handler is async void, an exception escaping it would reach the dispatcher. The
    /// catch therefore writes the message into the result panel and makes sure the panel is
    /// visible.
    /// </summary>
    private async void RunBenchmark_Click(object sender, RoutedEventArgs e)
    {
        if (_performanceService == null) return;

        try
        {
            BenchmarkResultText.Text = "正在运行性能基准测试...";
            BenchmarkPanel.Visibility = Visibility.Visible;

            var result = await _performanceService.RunBenchmarkAsync("");

            if (result.Success)
            {
                BenchmarkResultText.Text = $"测试完成！\n" +
                    $"模型: {result.ModelName}\n" +
                    $"耗时: {result.Duration.TotalSeconds:F1}秒\n" +
                    $"生成Token数: {result.TokensGenerated}\n" +
                    $"处理速度: {result.TokensPerSecond:F1} tokens/s";
            }
            else
            {
                BenchmarkResultText.Text = $"基准测试失败: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            BenchmarkResultText.Text = $"基准测试出错: {ex.Message}";
            BenchmarkPanel.Visibility = Visibility.Visible;
        }
    }

    private void HideBenchmark_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the text keeps an old result from showing when the panel next opens.
        BenchmarkPanel.Visibility = Visibility.Collapsed;
        BenchmarkResultText.Text = "";
    }

    /// <summary>释放监控订阅并停止、释放监控服务。</summary>
    public void DisposeMonitoring()
    {
        // Unsubscribes first, then stops, disposes and nulls the service. Exceptions during
        // teardown are ignored, and a second call finds the field null and does nothing.
        try
        {
            if (_performanceService != null)
            {
                _performanceService.MetricsUpdated -= OnMetricsUpdated;
                _performanceService.StopMonitoring();
                _performanceService.Dispose();
                _performanceService = null;
            }
        }
        catch
        {
        }
    }
}
