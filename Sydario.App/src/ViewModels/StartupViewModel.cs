/*
 * Backs the startup status panel: it builds ten named status rows, then runs one background
 * sequence that fetches runtime assets, ensures the WSL2 host and environment, prepares the intent
 * model and Piper TTS, runs infrastructure, GPU and container checks, verifies host ports and
 * finalizes host-side services. Each step reports through UpdateServiceStatus and UpdateProgress,
 * which post to the WPF dispatcher and find rows by exact display name, so a misspelled name
 * updates nothing. Failures up to the environment check stop the sequence, mark the other rows
 * skipped, write a diagnostics file and show a dialog or reboot offer. Later failures are logged
 * and the sequence continues to a final dispatcher callback that sets CanLaunchSydario.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Sydario.App.Models;
using Sydario.App.Services;
using Sydario.App.Services.HostConnectivity;
using Sydario.App.Utils;
using Sydario.App.Shell;
using WslContainerd.Net.Abstractions;
using WslContainerd.Ollama;
using Sydario.PostgreSQL;
using WslContainerd.Milvus;
using Sydario.ModelManagement.Interfaces;
using Sydario.AssetDistribution;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;

namespace Sydario.App.ViewModels;

/// <summary>
/// 启动页面视图模型 - 权威服务状态面板
/// </summary>
public class StartupViewModel : INotifyPropertyChanged
{
    private readonly IWslContainerdRuntime _containerRuntimeService;
    private readonly ModernServiceInitializer _modernServiceInitializer;
    private readonly ContainerServiceManager _containerServiceManager;
    private readonly INvidiaContainerService _nvidiaContainerService;
    private readonly IGpuService _gpuService;
    private readonly INetworkService _networkService;
    private readonly LogManager _logManager;
    private readonly DispatcherTimer _timer;
    private readonly IntelligentServiceReadyChecker _serviceReadyChecker;
    private readonly StartupPerformanceMonitor _performanceMonitor;
    private readonly IHostConnectivityGuard _hostConnectivityGuard;
    /// <summary>
    /// Optional; started only at the end of a run whose host port check allowed launch, and left
    /// untouched otherwise.
    /// </summary>
    private readonly HostConnectivityRuntimeMonitor? _hostConnectivityRuntimeMonitor;
    // 依赖注入容器句柄用于按需访问可选服务
    private readonly IServiceProvider? _services;
    /// <summary>
    /// Reentry guard for RefreshStatusAsync. The constructor sets it before the background run
    /// starts, and the completion and failure callbacks on the dispatcher clear it.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Once true, RecalculateProgressFromServices hides the progress bar whatever the percentage
    /// is.
    /// </summary>
    private bool _initializationCompleted;
    private bool _canLaunchSydario;
    private bool _modelsReady;
    /// <summary>
    /// Mirror of the debug switch's Enabled value, kept in step by the setter below and by the
    /// switch's Changed event wired in the constructor.
    /// </summary>
    private bool _isDevelopmentMode;
    private readonly Sydario.App.Configuration.IDebugSwitchService _debugSwitch;

    /// <summary>
    /// Rebuilt from every entry of Logs on each read; the constructor raises a change notification
    /// for it on every collection change, so bindings re-read the whole text each time.
    /// </summary>
    public string LogText => string.Join(Environment.NewLine, Logs);

    // 暴露追加日志到UI内存日志系统
    public void AddLog(string message)
    {
        // Goes through the same LogManager that was constructed over Logs, the collection that the
        // failure summary and the diagnostics dump read back.
        _logManager.AddLog(message);
    }

    public bool IsDevelopmentMode
    {
        get => _isDevelopmentMode;
        set
        {
            // An immutable switch makes the setter a no-op with no change notification, so the
            // stored value stays as it was.
            if (!_debugSwitch.IsMutable)
            {
                return; // 开关不可变时不允许切换
            }

            if (_isDevelopmentMode == value)
            {
                return;
            }

            // The field is read back from the switch rather than taken from value, so it holds
            // whatever state the switch actually accepted.
            _debugSwitch.SetEnabled(value);
            _isDevelopmentMode = _debugSwitch.Enabled;
            OnPropertyChanged(nameof(IsDevelopmentMode));
            // ShowSystemLogs is notified too because the view treats it as dependent on this mode,
            // even though its getter currently returns a constant.
            OnPropertyChanged(nameof(ShowSystemLogs));
        }
    }

    /// <summary>
    /// 调试开关 UI 是否可见（当前恒为隐藏）。
    /// </summary>
    public bool ShowDebugSwitchUi => false;

    /// <summary>
    /// 是否显示系统日志面板（当前恒为隐藏）。
    /// </summary>
    public bool ShowSystemLogs => false;

    /// <summary>
    /// 是否可以启动Evolux
    /// </summary>
    public bool CanLaunchSydario
    {
        get => _canLaunchSydario;
        set
        {
            // Notifications and the shell call happen only on an actual change; setting the same
            // value twice does nothing.
            if (_canLaunchSydario != value)
            {
                _canLaunchSydario = value;
                OnPropertyChanged(nameof(CanLaunchSydario));
                OnPropertyChanged(nameof(ShowLaunchSydarioButton));
                // Both button visibilities are derived from this flag, so each must be
                // re-announced whenever it flips.
                OnPropertyChanged(nameof(ShowOpenModelManagementButton));

                // 自动刷新流水线的"准备启动"阶段（基础服务就绪后更新）
                if (Application.Current is App app && app.Shell is { } shell)
                {
                    shell.NotifyServicesReady(value);
                }
            }
        }
    }

    /// <summary>
    /// 默认模型是否已就绪
    /// </summary>
    public bool ModelsReady
    {
        get => _modelsReady;
        set
        {
            // Same-value writes are ignored so that the two derived button properties are not
            // re-announced needlessly.
            if (_modelsReady == value)
            {
                return;
            }
            _modelsReady = value;
            OnPropertyChanged(nameof(ModelsReady));
            OnPropertyChanged(nameof(ShowLaunchSydarioButton));
            OnPropertyChanged(nameof(ShowOpenModelManagementButton));
        }
    }

    /// <summary>
    /// 可显示"启动Evolux"按钮
    /// </summary>
    public bool ShowLaunchSydarioButton => CanLaunchSydario && ModelsReady;

    /// <summary>
    /// 可显示"打开模型管理面板"按钮
    /// </summary>
    public bool ShowOpenModelManagementButton => CanLaunchSydario && !ModelsReady;

    private string _overallStatus = "准备就绪";
    public string OverallStatus
    {
        get => _overallStatus;
        // Unlike the flags above, these plain setters raise PropertyChanged on every write, even
        // when the value is unchanged.
        set { _overallStatus = value; OnPropertyChanged(nameof(OverallStatus)); }
    }

    private bool _showProgress;
    public bool ShowProgress
    {
        get => _showProgress;
        set { _showProgress = value; OnPropertyChanged(nameof(ShowProgress)); }
    }

    private int _progressValue;
    public int ProgressValue
    {
        get => _progressValue;
        set { _progressValue = value; OnPropertyChanged(nameof(ProgressValue)); }
    }

    private string _progressText = "";
    public string ProgressText
    {
        get => _progressText;
        set { _progressText = value; OnPropertyChanged(nameof(ProgressText)); }
    }

    /// <summary>
    /// One row per component, created by InitializeServices; the Name string is the key every
    /// status update uses to find its row.
    /// </summary>
    public ObservableCollection<ServiceStatus> Services { get; } = new();
    /// <summary>
    /// Startup log lines; bound to the UI through LogText and also mined by
    /// SummarizeRecentFailureLines and PersistStartupDiagnosticsDump.
    /// </summary>
    public ObservableCollection<string> Logs { get; } = new();

    public ICommand ClearLogsCommand { get; }
    public ICommand RefreshStatusCommand { get; }

    public StartupViewModel(
        IWslContainerdRuntime containerRuntimeService,
        INvidiaContainerService nvidiaContainerService,
        IGpuService gpuService,
        INetworkService networkService,
        IPostgreSQLService postgresqlService,
        WslContainerd.Milvus.IMilvusService milvusService,
        WslContainerd.Ollama.IOllamaService ollamaService,
        IModelManagementService modelManagementService,
        IUserPreferencesService? userPreferencesService = null,
        IModelConfigurationService? modelConfigurationService = null,
        WarmupOptions? warmupOptions = null,
        Sydario.App.Configuration.IDebugSwitchService? debugSwitch = null,
        IHostConnectivityGuard? hostConnectivityGuard = null,
        HostConnectivityRuntimeMonitor? hostConnectivityRuntimeMonitor = null,
        IServiceProvider? services = null)
    {
        // Without an injected switch a default one is created, so _debugSwitch is never null
        // afterwards.
        _debugSwitch = debugSwitch ?? new Sydario.App.Configuration.DebugSwitchService(new Sydario.App.Configuration.DebugSwitchOptions());
        // The fallback guard is built from the same container runtime and a port catalog over the
        // PostgreSQL service, so the port check can run even when no guard is registered.
        _hostConnectivityGuard = hostConnectivityGuard
            ?? new HostConnectivityGuard(
                containerRuntimeService,
                new HostPortCatalog(postgresqlService));
        _hostConnectivityRuntimeMonitor = hostConnectivityRuntimeMonitor;
        _services = services;

        _isDevelopmentMode = _debugSwitch.Enabled;
        // External changes to the switch update the mirror field directly, bypassing the
        // mutability check in the IsDevelopmentMode setter.
        _debugSwitch.Changed += (_, _) =>
        {
            _isDevelopmentMode = _debugSwitch.Enabled;
            OnPropertyChanged(nameof(IsDevelopmentMode));
            OnPropertyChanged(nameof(ShowSystemLogs));
        };

        // 初始化服务
        _containerRuntimeService = containerRuntimeService;
        _nvidiaContainerService = nvidiaContainerService;
        _gpuService = gpuService;
        _networkService = networkService;
        
        // 初始化工具类
        _logManager = new LogManager(Logs);
        // The checker and monitor log through the same LogManager, so their messages end up in the
        // shared startup log.
        _serviceReadyChecker = new IntelligentServiceReadyChecker(_logManager.GetLogger());
        // The monitor receives AddLog, so the performance report produced by
        // GeneratePerformanceReport is written into the startup log.
        _performanceMonitor = new StartupPerformanceMonitor(_logManager.AddLog, _logManager.GetLogger());
        
        // The initializer receives UpdateServiceStatus and AddLog as callbacks, so it updates rows
        // by name through the same dispatcher path as this class.
        _modernServiceInitializer = new ModernServiceInitializer(
            _containerRuntimeService, _nvidiaContainerService, _gpuService, _networkService,
            UpdateServiceStatus, _logManager.AddLog);
            
        // Phase start and end callbacks let the container manager record its own sub-phases in the
        // shared performance monitor.
        _containerServiceManager = new ContainerServiceManager(
            _containerRuntimeService, postgresqlService, milvusService, ollamaService, modelManagementService,
            UpdateServiceStatus, _logManager.AddLog, userPreferencesService, modelConfigurationService,
            warmupOptions, _performanceMonitor.RecordPhaseStart, _performanceMonitor.RecordPhaseEnd);

        // 初始化命令
        ClearLogsCommand = new RelayCommand(_logManager.ClearLogs);
        // Routed through RefreshStatusAsync, which returns at once while a run is in progress.
        RefreshStatusCommand = new RelayCommand(async () => await RefreshStatusAsync());

        // 监听日志变化
        Logs.CollectionChanged += (sender, e) => OnPropertyChanged(nameof(LogText));

        // 初始化定时器用于自动刷新状态
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // The tick handler only touches LastUpdate on each row; it never changes a state or
        // message.
        _timer.Tick += Timer_Tick;

        // 初始化服务状态
        InitializeServices();
        
        // 开始服务初始化（在后台执行）
        _isInitializing = true;
        // Fire-and-forget on the thread pool; InitializeServices has already filled the rows
        // synchronously, so every status update from the background finds its row.
        // InitializeServicesAsync catches its own exceptions.
        _ = Task.Run(async () => await InitializeServicesAsync());
    }

    /// <summary>
    /// 初始化服务列表
    /// </summary>
    private void InitializeServices()
    {
        // Clearing first makes repeated calls rebuild exactly ten rows instead of adding
        // duplicates.
        Services.Clear();
        // Each tuple holds a display name, an empty version and a visibility flag. All ten are
        // visible, so in RecalculateProgressFromServices each finished row adds 10 percent.
        var services = new[]
        {
            ("程序启动自检", "", true),
            ("对话理解模型", "", true),
            ("程序基础组件运行时", "", true),
            ("显卡设备及工具组件", "", true),
            ("网络连接", "", true),
            ("文档识别引擎", "", true),
            ("记忆系统组件", "", true),
            ("语义解析组件", "", true),
            ("AI推理组件", "", true),
            ("本机端口连通", "", true)
        };

        foreach (var (name, version, isVisible) in services)
        {
            var initialState = ServiceState.Unknown;
            var initialMessage = "准备检查…";
            // Only the first message differs per row; every row starts in Unknown, which counts as
            // not done for progress.
            if (name == "程序启动自检")
            {
                initialMessage = "等待启动自检…";
            }
            else if (name == "对话理解模型")
            {
                initialMessage = "等待环境检查通过…";
            }
            else if (name is "记忆系统组件" or "语义解析组件" or "AI推理组件")
            {
                initialState = ServiceState.Unknown;
                initialMessage = "等待相关组件准备与启动…";
            }
            else if (name == "本机端口连通")
            {
                initialMessage = "等待容器服务就绪后检查…";
            }
            else if (name == "文档识别引擎")
            {
                initialMessage = "等待启动文字识别…";
            }

            // The Name set here must match the strings passed to UpdateServiceStatus later,
            // character for character.
            Services.Add(new ServiceStatus
            {
                Name = name,
                Version = version,
                State = initialState,
                Message = initialMessage,
                IsVisible = isVisible
            });
        }
    }

    /// <summary>
    /// Wraps the runtime's WSL host check so that its confirmation callback, which runs off the UI
    /// thread, can show a Yes/No box and return the answer.
    /// </summary>
    private async Task<WslHostEnsureResult> EnsureWslHostWithUiAsync()
    {
        try
        {
            return await _containerRuntimeService.EnsureWslHostAsync(_logManager.AddLog, message =>
            {
                // Defaults to No, so the callback reports true only when the user explicitly picks
                // Yes.
                var answer = MessageBoxResult.No;
                // Invoke blocks the background thread until the dialog is closed, so answer is set
                // before it is read below.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    answer = MessageBox.Show(
                        message,
                        "需要启用 WSL2",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.Yes);
                });
                return answer == MessageBoxResult.Yes;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logManager.AddLog($"❌ WSL 主机确保异常: {ex.Message}");
            // Any exception becomes a Failed result instead of propagating, so the caller's retry
            // loop and failure branch still handle it.
            return WslHostEnsureResult.Failed(ex.Message, 1);
        }
    }

    /// <summary>
    /// 异步初始化服务
    /// </summary>
    private async Task InitializeServicesAsync()
    {
        // 开始整体性能监控
        _performanceMonitor.RecordPhaseStart("总体启动");
        
        // From here until the environment check passes, each failure branch closes the open
        // performance phases, generates the report, sets the UI and returns.
        _logManager.AddLog("🚀 开始并行初始化 Sydario-Windows 服务...");
        
        try
        {
            // 1) 程序启动自检：运行时组件 → WSL2 主机 → 运行环境
            _performanceMonitor.RecordPhaseStart("程序启动自检");
            _logManager.AddLog("🔍 开始程序启动自检（系统运行环境及相关组件）...");
            UpdateServiceStatus("程序启动自检", ServiceState.Starting, "正在检查系统运行环境及相关组件…");
            UpdateProgress("正在检查系统运行环境及相关组件…");

            // If the runtime asset download fails, nothing else starts; the other rows become
            // skipped and the failure dialog asks the user to refresh.
            if (!await EnsureCdnRuntimeAssetsAsync().ConfigureAwait(false))
            {
                UpdateServiceStatus("程序启动自检", ServiceState.Failed, "运行时组件下载失败，已暂停后续启动");
                UpdateProgress("CDN 资源未就绪");
                MarkRemainingServicesSkippedAfterSelfCheckFailure();
                _logManager.AddLog("❌ CDN 运行时资源拉取失败，已阻断后续启动");
                _performanceMonitor.RecordPhaseEnd("程序启动自检");
                _performanceMonitor.RecordPhaseEnd("总体启动");
                _performanceMonitor.GeneratePerformanceReport();
                ReportSelfCheckFailureToUi(
                    "运行时组件下载失败，请检查网络后点击「刷新状态」重试",
                    "CDN 资源未就绪",
                    "运行时组件未就绪");
                return;
            }

            UpdateServiceStatus("程序启动自检", ServiceState.Starting, "正在检查并确保 WSL2…");
            UpdateProgress("正在检查并确保 WSL2…");
            _logManager.AddLog("🔍 检查 Windows WSL2 主机环境…");
            // The WSL host must be ready before the environment check and every container step.
            var wslHost = await EnsureWslHostWithUiAsync().ConfigureAwait(false);
            // Repeats while the host is not ready and the result is neither NeedsReboot nor
            // Cancelled; each pass asks the user, and declining leaves the loop with the last
            // result.
            while (!wslHost.IsReady &&
                   wslHost.Status != WslHostEnsureStatus.NeedsReboot &&
                   wslHost.Status != WslHostEnsureStatus.Cancelled)
            {
                var failMsg = string.IsNullOrWhiteSpace(wslHost.Message) ? "WSL2 未就绪" : wslHost.Message;
                var retry = false;
                // A synchronous Invoke is needed because retry is read on this thread right after
                // the dialog closes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    retry = MessageBox.Show(
                        failMsg + Environment.NewLine + Environment.NewLine + "是否再次通过提权助手自动启用？",
                        "WSL2 未就绪",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.Yes) == MessageBoxResult.Yes;
                });
                if (!retry)
                {
                    break;
                }

                _logManager.AddLog("🔁 用户选择重试 WSL2 自动启用…");
                wslHost = await EnsureWslHostWithUiAsync().ConfigureAwait(false);
            }

            // NeedsReboot ends the sequence here: the progress is closed, the UI is marked
            // finished with launch disabled, and the user is asked whether to restart now.
            if (wslHost.Status == WslHostEnsureStatus.NeedsReboot)
            {
                _logManager.AddLog($"⚠️ {wslHost.Message}");
                UpdateServiceStatus("程序启动自检", ServiceState.Failed, "需要重启以完成系统组件启用");
                UpdateProgress("即将提示自动重启…");
                MarkRemainingServicesSkippedAfterSelfCheckFailure();
                _performanceMonitor.RecordPhaseEnd("程序启动自检");
                _performanceMonitor.RecordPhaseEnd("总体启动");
                _performanceMonitor.GeneratePerformanceReport();
                var restartNow = false;
                // Invoke rather than BeginInvoke so restartNow holds the dialog's answer before
                // the branch below reads it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OverallStatus = "需要重启以完成 WSL2 / 虚拟机平台启用";
                    _isInitializing = false;
                    _initializationCompleted = true;
                    CanLaunchSydario = false;
                    RecalculateProgressFromServices("需要重启");
                    restartNow = MessageBox.Show(
                        (string.IsNullOrWhiteSpace(wslHost.Message) ? "系统组件已配置完成。" : wslHost.Message)
                        + Environment.NewLine + Environment.NewLine
                        + "点击「是」：Sydario 将在约 5 秒后自动重启。"
                        + Environment.NewLine + "重启过程中 Windows 可能再自动重启一次以完成驱动安装，请全部完成后再打开 Sydario。",
                        "需要重启",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.Yes) == MessageBoxResult.Yes;
                });

                if (restartNow)
                {
                    try
                    {
                        // Windows shutdown with /r restarts, /f closes running applications
                        // without asking, /t 5 waits five seconds, and /c shows the given comment.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "shutdown",
                            Arguments = "/r /f /t 5 /c \"Sydario：重启以完成 WSL2 / 虚拟机平台启用\"",
                            UseShellExecute = true,
                            CreateNoWindow = true
                        });
                        _logManager.AddLog("ℹ️ 已请求 5 秒后自动重启（shutdown /r /f）");
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logManager.AddLog($"⚠️ 自动重启失败：{ex.Message}");
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(
                                "无法自动重启。请手动重启计算机后再打开 Sydario，程序会自动继续。" + Environment.NewLine + ex.Message,
                                "需要重启",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        });
                        return;
                    }
                }

                // Declining leaves the UI in its finished, not-launchable state; only the overall
                // status text changes.
                _logManager.AddLog("ℹ️ 用户选择稍后重启；重启前请勿反复刷新自检");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OverallStatus = "请重启计算机后再打开 Sydario（启动时会自动继续）";
                });
                return;
            }

            // Reached when the user declined a retry or the result was Cancelled; the row message
            // is limited to 140 characters so one long WSL message fits the status line.
            if (!wslHost.IsReady)
            {
                var failMsg = string.IsNullOrWhiteSpace(wslHost.Message) ? "WSL2 未就绪" : wslHost.Message;
                var statusLine = TruncateForStatus(failMsg, 140);
                UpdateServiceStatus("程序启动自检", ServiceState.Failed, statusLine);
                UpdateProgress("WSL2 未就绪");
                MarkRemainingServicesSkippedAfterSelfCheckFailure();
                _logManager.AddLog($"❌ 程序启动自检未通过（WSL）：{failMsg}");
                _performanceMonitor.RecordPhaseEnd("程序启动自检");
                _performanceMonitor.RecordPhaseEnd("总体启动");
                _performanceMonitor.GeneratePerformanceReport();
                ReportSelfCheckFailureToUi(
                    "WSL2 未就绪，可点击「刷新状态」重试自动修复",
                    "WSL2 未就绪",
                    "WSL2 未就绪",
                    failMsg);
                return;
            }

            _logManager.AddLog("✅ WSL2 主机环境就绪");

            var environmentReady = false;
            try
            {
                // The environment step gets up to 600 seconds; a timeout or exception is logged
                // and treated as not ready, not as a crash of the sequence.
                environmentReady = await ExecuteWithTimeoutAsync(
                    _containerRuntimeService.EnsureEnvironmentAsync(_logManager.AddLog),
                    "程序启动自检",
                    600);
            }
            catch (TimeoutException ex)
            {
                _logManager.AddLog($"⏰ 程序启动自检超时: {ex.Message}");
                environmentReady = false;
            }
            catch (Exception ex)
            {
                _logManager.AddLog($"❌ 程序启动自检异常: {ex.Message}");
                environmentReady = false;
            }

            _performanceMonitor.RecordPhaseEnd("程序启动自检");

            if (!environmentReady)
            {
                // The six most recent failure-looking log lines drive both the reboot decision and
                // the row text.
                var summary = SummarizeRecentFailureLines(6);
                var needsReboot = LooksLikeNeedsRebootForWslPlatform(summary);
                // Reboot wording wins when detected; otherwise an empty summary gives the generic
                // text, and a non-empty one is prefixed and limited to 160 characters.
                var statusLine = needsReboot
                    ? "需要重启计算机以完成虚拟机平台 / WSL 启用"
                    : string.IsNullOrWhiteSpace(summary)
                        ? "自检未通过，已暂停后续启动"
                        : TruncateForStatus("自检未通过：" + summary, 160);
                UpdateServiceStatus("程序启动自检", ServiceState.Failed, statusLine);
                UpdateProgress(needsReboot ? "请重启后再打开 Sydario" : "启动自检未通过");
                MarkRemainingServicesSkippedAfterSelfCheckFailure();
                _logManager.AddLog("❌ 程序启动自检未通过，已阻断容器与业务服务启动");
                _performanceMonitor.RecordPhaseEnd("总体启动");
                _performanceMonitor.GeneratePerformanceReport();
                if (needsReboot)
                {
                    // The reboot offer writes its own diagnostics file and shows its own dialog,
                    // so the generic failure report below is not shown in this case.
                    OfferRebootForWslPlatform(string.IsNullOrWhiteSpace(summary)
                        ? "WSL 分发版创建失败：虚拟机平台相关服务尚未就绪。"
                        : summary);
                    return;
                }

                ReportSelfCheckFailureToUi(
                    "启动自检未通过，请按弹窗提示处理后点击「刷新状态」重试",
                    "启动自检未通过",
                    "启动自检未通过",
                    summary);
                return;
            }

            // From here on, failures no longer stop the sequence; each later step records its own
            // row state and the run continues.
            UpdateServiceStatus("程序启动自检", ServiceState.Passed, "系统运行环境及相关组件就绪");
            UpdateProgress("系统运行环境检查通过");
            _logManager.AddLog("✅ 程序启动自检通过");

            // 2) 对话理解模型与神经语音引擎
            await EnsureIntentEmbeddingModelAsync().ConfigureAwait(false);
            // The intent model and Piper TTS run one after the other before infrastructure checks;
            // both methods handle their failures themselves and report a warning instead of
            // stopping startup.
            await EnsurePiperTtsAsync().ConfigureAwait(false);

            // 3) 并行基础设施检测
            _performanceMonitor.RecordPhaseStart("基础设施检测");
            _logManager.AddLog("🔍 开始并行基础设施检测（含文档识别 Worker）...");
            // All three tasks begin running when the array is built, so containerd, network and
            // document recognition checks overlap. The document check applies its own inner
            // timeouts.
            var infrastructureTasks = new Task[]
            {
                ExecuteWithTimeoutAsync(_modernServiceInitializer.InitializeContainerdAsync(UpdateProgress), "Containerd 初始化", 60),
                ExecuteWithTimeoutAsync(_modernServiceInitializer.InitializeNetworkAsync(UpdateProgress), "网络初始化", 30),
                RunDocumentVisionSelfCheckAsync()
            };
            try
            {
                // WhenAll rethrows the first failure, and the catches below only log it, so the
                // sequence goes on to the GPU step either way.
                await Task.WhenAll(infrastructureTasks);
                _logManager.AddLog("✅ 基础设施检测完成");
            }
            catch (TimeoutException ex)
            {
                _logManager.AddLog($"⚠️ 基础设施检测超时: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logManager.AddLog($"⚠️ 基础设施检测异常: {ex.Message}");
            }
            _performanceMonitor.RecordPhaseEnd("基础设施检测");

            // 4) 显卡设备及加速组件
            _performanceMonitor.RecordPhaseStart("显卡设备及加速组件检测");
            _logManager.AddLog("🔍 开始检测显卡设备及加速组件...");
            try
            {
                // A 45 second limit; a timeout leaves the GPU row as Warning, while any other
                // exception marks it Error, which later counts against the all-ready message.
                await ExecuteWithTimeoutAsync(
                    _modernServiceInitializer.InitializeGpuStackAsync(UpdateProgress),
                    "显卡设备及加速组件检测",
                    45);
                _logManager.AddLog("✅ 显卡设备及加速组件检测完成");
            }
            catch (TimeoutException ex)
            {
                _logManager.AddLog($"⚠️ 显卡设备及加速组件检测超时: {ex.Message}");
                UpdateServiceStatus("显卡设备及工具组件", ServiceState.Warning, "显卡检测超时，部分加速能力可能不可用");
            }
            catch (Exception ex)
            {
                _logManager.AddLog($"⚠️ 显卡设备及加速组件检测异常: {ex.Message}");
                UpdateServiceStatus("显卡设备及工具组件", ServiceState.Error, "显卡设备及加速组件检测异常，请查看日志");
            }
            _performanceMonitor.RecordPhaseEnd("显卡设备及加速组件检测");

            await Task.Delay(500);

            // 5) 容器服务
            _performanceMonitor.RecordPhaseStart("容器服务启动");
            _logManager.AddLog("🚀 开始启动容器服务...");
            bool servicesStarted = false;
            try
            {
                // The start task is created first and then raced against a 1200 second wait;
                // servicesStarted stays false on timeout, exception or a false result.
                var startTask = _containerServiceManager.StartAllServicesAsync(UpdateProgress);
                servicesStarted = await ExecuteWithTimeoutAsync(startTask, "容器服务启动", 1200);
            }
            catch (TimeoutException ex)
            {
                _logManager.AddLog($"⚠️ 容器服务启动超时: {ex.Message}");
                servicesStarted = false;
            }
            catch (Exception ex)
            {
                _logManager.AddLog($"⚠️ 容器服务启动异常: {ex.Message}");
                servicesStarted = false;
            }

            if (servicesStarted)
            {
                _logManager.AddLog("✅ 所有容器服务启动成功");
            }
            else
            {
                _logManager.AddLog("⚠️ 部分容器服务启动失败");
            }
            _performanceMonitor.RecordPhaseEnd("容器服务启动");

            await Task.Delay(500);

            // 6) 本机端口连通
            _performanceMonitor.RecordPhaseStart("本机端口连通");
            // The port row is set to Starting before the check so progress shows it as in flight.
            UpdateServiceStatus("本机端口连通", ServiceState.Starting, "正在检查本机服务连通性…");
            UpdateProgress("正在检查本机服务连通性…");
            HostConnectivityResult hostPortsResult;
            try
            {
                hostPortsResult = await ExecuteWithTimeoutAsync(
                    _hostConnectivityGuard.EnsureHostPortsAsync(_logManager.AddLog, true, CancellationToken.None),
                    "本机端口连通",
                    180);
            }
            catch (TimeoutException ex)
            {
                _logManager.AddLog($"⏰ 本机端口连通检查超时: {ex.Message}");
                // Failures are turned into a Failed result so ApplyHostPortsResultToUi and the
                // launch decision below still have a value to work with.
                hostPortsResult = HostConnectivityResult.Of(HostConnectivityOutcome.Failed, "本机端口连通检查超时", null);
            }
            catch (Exception ex)
            {
                _logManager.AddLog($"❌ 本机端口连通检查异常: {ex.Message}");
                hostPortsResult = HostConnectivityResult.Of(HostConnectivityOutcome.Failed, ex.Message, null);
            }

            ApplyHostPortsResultToUi(hostPortsResult);
            _performanceMonitor.RecordPhaseEnd("本机端口连通");

            // 7) 宿主侧服务校验
            if (hostPortsResult.CanLaunch)
            {
                // Host-side finalization runs only when the port check allowed launch, and gets
                // its own 600 second token passed into the manager.
                _performanceMonitor.RecordPhaseStart("宿主侧服务校验");
                _logManager.AddLog("🔗 本机端口已通，开始宿主侧服务校验…");
                try
                {
                    using var hostFinalizeCts = new CancellationTokenSource(TimeSpan.FromSeconds(600));
                    await _containerServiceManager.FinalizeHostDependentServicesAsync(UpdateProgress, hostFinalizeCts.Token);
                }
                catch (OperationCanceledException)
                {
                    _logManager.AddLog("⏰ 宿主侧服务校验超时，已停止后续步骤");
                }
                catch (TimeoutException ex)
                {
                    _logManager.AddLog($"⏰ 宿主侧服务校验超时: {ex.Message}");
                }
                catch (Exception ex)
                {
                    _logManager.AddLog($"⚠️ 宿主侧服务校验异常: {ex.Message}");
                }
                _performanceMonitor.RecordPhaseEnd("宿主侧服务校验");
            }
            else
            {
                _logManager.AddLog("⏸️ 本机端口未就绪，跳过宿主侧 Milvus/Ollama 校验");
            }

            _performanceMonitor.RecordPhaseEnd("总体启动");
            _performanceMonitor.GeneratePerformanceReport();

            // The same port result gates the runtime monitor, the final status text and the launch
            // flag.
            var hostPortsOk = hostPortsResult.CanLaunch;
            if (hostPortsOk)
            {
                _hostConnectivityRuntimeMonitor?.Start();
            }

            // BeginInvoke keeps this thread moving; the final decision runs on the UI thread
            // because it reads Services and sets bound properties.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Any row in Error or Failed state, from any phase, blocks the "all services
                // ready" message.
                var hasErrors = Services.Any(s => s.State == ServiceState.Error || s.State == ServiceState.Failed);
                // Example: services started, ports fine, no error rows gives the all-ready text;
                // ports fine with a failure gives the retry hint; ports not fine shows the port
                // check's own message.
                OverallStatus = servicesStarted && hostPortsOk && !hasErrors
                    ? "所有服务已就绪！"
                    : hostPortsOk
                        ? "部分服务未就绪，请查看日志或点击刷新重试"
                        : hostPortsResult.Message;
                _isInitializing = false;
                _initializationCompleted = true;
                // Launch needs the ports and either a full container start or an AI inference row
                // in Running or Warning. For example, servicesStarted false with that row at
                // Warning still allows launch.
                CanLaunchSydario = hostPortsOk && (servicesStarted || Services.Any(s =>
                    s.Name == "AI推理组件" && (s.State == ServiceState.Running || s.State == ServiceState.Warning)));
                RecalculateProgressFromServices(OverallStatus);
            });

            await Task.Delay(100);
            _logManager.AddLog("🎉 Sydario-Windows 初始化完成 (模块化架构)！");
        }
        catch (TimeoutException ex)
        {
            // Reached only by exceptions that escaped the per-step catches; the UI is still marked
            // finished with launch disabled so it does not stay in a busy state.
            _logManager.AddLog($"⏰ 初始化超时: {ex.Message}");
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                OverallStatus = "初始化超时";
                _isInitializing = false;
                _initializationCompleted = true;
                CanLaunchSydario = false;
                RecalculateProgressFromServices("初始化超时");
            });
        }
        catch (Exception ex)
        {
            _logManager.AddLog($"❌ 初始化失败: {ex.Message}");
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                OverallStatus = "初始化失败";
                _isInitializing = false;
                _initializationCompleted = true;
                CanLaunchSydario = false;
                RecalculateProgressFromServices("初始化失败");
            });
        }
    }

    /// <summary>
    /// Returns true when asset distribution is not registered, so a missing service skips the
    /// download instead of blocking startup.
    /// </summary>
    private async Task<bool> EnsureCdnRuntimeAssetsAsync()
    {
        var acquire = _services?.GetService<IAssetAcquireService>();
        if (acquire is null)
        {
            _logManager.AddLog("⚠️ AssetDistribution 未注册，跳过 CDN 拉取");
            return true;
        }

        _logManager.AddLog("📦 检查 CDN 运行时组件（缺件将自动下载）…");
        UpdateServiceStatus("程序启动自检", ServiceState.Starting, "正在核对运行时组件…");
        UpdateProgress("正在核对运行时组件…");

        var progress = CreateCdnUiProgress("程序启动自检");
        try
        {
            // The download runs on the thread pool into the application base directory; the
            // progress object streams stage and byte updates to the row and status line.
            var result = await Task.Run(async () =>
                await acquire.EnsureRuntimeAssetsAsync(AppDomain.CurrentDomain.BaseDirectory, progress, CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(false);

            // Only a reported failure or an exception returns false, which is what blocks the rest
            // of startup in the caller.
            if (!result.Success)
            {
                _logManager.AddLog($"❌ CDN 拉取失败: {result.ErrorMessage}");
                return false;
            }

            if (result.AcquiredComponentIds.Count > 0)
            {
                _logManager.AddLog($"✅ CDN 新就绪: {string.Join(", ", result.AcquiredComponentIds)}");
            }

            if (result.SkippedComponentIds.Count > 0)
            {
                _logManager.AddLog($"ℹ️ CDN 已跳过（本地就绪）: {string.Join(", ", result.SkippedComponentIds)}");
            }

            // After a successful download, freshly arrived OCR model DLLs are moved into the
            // worker folder so the later document check can find them.
            TryHarvestDocumentVisionModels();
            return true;
        }
        catch (Exception ex)
        {
            _logManager.AddLog($"❌ CDN 拉取异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Best-effort: a count above zero is logged, and any exception is logged and swallowed so it
    /// cannot fail the calling step.
    /// </summary>
    private void TryHarvestDocumentVisionModels()
    {
        try
        {
            var n = Sydario.DocumentVision.Engines.DocumentVisionPaths.HarvestModelDllsIntoWorkerDirectory();
            if (n > 0)
            {
                _logManager.AddLog($"📦 已将 {n} 个 OCR 模型 DLL 收割到 document-vision-worker/");
            }
        }
        catch (Exception ex)
        {
            _logManager.AddLog($"⚠️ OCR 模型 DLL 收割跳过: {ex.Message}");
        }
    }

    /// <summary>
    /// 对话理解模型：缺件从 CDN 导入，进度推送 UI；失败不影响其他功能。
    /// </summary>
    private async Task EnsureIntentEmbeddingModelAsync()
    {
        // This method ends the row only in Passed or Warning, so the model never adds to the error
        // check at the end of startup.
        _performanceMonitor.RecordPhaseStart("对话理解模型");
        UpdateServiceStatus("对话理解模型", ServiceState.Starting, "正在准备对话理解模型…");
        UpdateProgress("正在准备对话理解模型…");
        _logManager.AddLog("📦 检查对话理解模型（缺件将从 CDN 导入，不加入推荐模型列表）…");

        var bootstrap = _services?.GetService<IIntentEmbeddingModelBootstrap>();
        if (bootstrap is null)
        {
            UpdateServiceStatus("对话理解模型", ServiceState.Warning, "对话理解模型未接入（不影响其他功能）");
            _logManager.AddLog("⚠️ 未解析到对话理解模型准备服务，近义匹配保持关闭");
            _performanceMonitor.RecordPhaseEnd("对话理解模型");
            return;
        }

        var progress = CreateCdnUiProgress("对话理解模型");
        try
        {
            // Up to 1200 seconds; the expiring token surfaces as OperationCanceledException,
            // handled below as a timeout warning.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1200));
            var result = await bootstrap.EnsureAsync(progress, cts.Token).ConfigureAwait(false);
            if (result.Ready)
            {
                UpdateServiceStatus("对话理解模型", ServiceState.Passed, result.Message);
                _logManager.AddLog($"✅ 对话理解模型: {result.Message}");
                // Returning here still runs the finally block, so the phase end is always
                // recorded.
                return;
            }

            UpdateServiceStatus("对话理解模型", ServiceState.Warning, result.Message);
            _logManager.AddLog($"⚠️ 对话理解模型: {result.Message}");
        }
        catch (OperationCanceledException)
        {
            UpdateServiceStatus("对话理解模型", ServiceState.Warning, "对话理解模型准备超时（不影响其他功能）");
            _logManager.AddLog("⏰ 对话理解模型准备超时 (1200秒)，近义匹配保持关闭");
        }
        catch (Exception ex)
        {
            UpdateServiceStatus("对话理解模型", ServiceState.Warning, "对话理解模型暂不可用（不影响其他功能）");
            _logManager.AddLog($"⚠️ 对话理解模型准备异常: {ex.Message}");
        }
        finally
        {
            _performanceMonitor.RecordPhaseEnd("对话理解模型");
        }
    }

    /// <summary>
    /// 神经语音引擎（Piper TTS）：缺件从 CDN 下载，失败则回退系统语音。
    /// </summary>
    private async Task EnsurePiperTtsAsync()
    {
        _performanceMonitor.RecordPhaseStart("神经语音引擎");
        UpdateProgress("正在准备神经语音引擎（Piper）…");
        _logManager.AddLog("🔊 检查 Piper TTS（缺件将从 CDN 下载，失败则回退系统语音）…");

        // Piper has no row of its own; a missing bootstrap only logs and keeps the system voice.
        var bootstrap = _services?.GetService<Sydario.App.Services.Voice.IPiperTtsBootstrap>();
        if (bootstrap is null)
        {
            _logManager.AddLog("⚠️ 未解析到 Piper 准备服务，将使用系统语音");
            _performanceMonitor.RecordPhaseEnd("神经语音引擎");
            return;
        }

        // A null row name makes the progress object update only the status text, never a row.
        var progress = CreateCdnUiProgress(null);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(900));
            var result = await bootstrap.EnsureAsync(progress, cts.Token).ConfigureAwait(false);
            if (result.Ready)
            {
                _logManager.AddLog($"✅ Piper TTS: {result.Message}");
                return;
            }

            _logManager.AddLog($"⚠️ Piper TTS: {result.Message}");
        }
        catch (OperationCanceledException)
        {
            _logManager.AddLog("⏰ Piper TTS 准备超时 (900秒)，将回退系统语音");
        }
        catch (Exception ex)
        {
            _logManager.AddLog($"⚠️ Piper TTS 准备异常: {ex.Message}");
        }
        finally
        {
            _performanceMonitor.RecordPhaseEnd("神经语音引擎");
        }
    }

    /// <summary>
    /// Overlaps with the containerd and network steps; every failure path ends in Warning, so OCR
    /// problems never block launch.
    /// </summary>
    private async Task RunDocumentVisionSelfCheckAsync()
    {
        _performanceMonitor.RecordPhaseStart("文档识别引擎自检");
        UpdateServiceStatus("文档识别引擎", ServiceState.Starting, "正在检查文字识别组件…");

        UpdateProgress("正在检查文字识别组件…");
        _logManager.AddLog("🔍 开始文档识别自检（文件检查 + 后台预热 OCR）…");

        // Harvesting again here covers model DLLs that were already local when the download step
        // skipped them.
        TryHarvestDocumentVisionModels();

        try
        {
            // The file probe runs on the thread pool with a 15 second limit; its lines are logged
            // whether it passes or not.
            var fileProbe = await ExecuteWithTimeoutAsync(
                Task.Run(ProbeDocumentVisionRuntimeFiles), "文档识别文件检查", 15);

            // Missing files stop the check before the engine is resolved; the finally block still
            // records the phase end.
            if (!fileProbe.ok)
            {
                UpdateServiceStatus("文档识别引擎", ServiceState.Warning, "文字识别组件不完整");
                _logManager.AddLog($"⚠️ 文档识别文件检查未通过: {string.Join("；", fileProbe.lines)}");
                return;
            }

            _logManager.AddLog($"✅ 文档识别文件检查通过: {string.Join("；", fileProbe.lines)}");
            UpdateServiceStatus("文档识别引擎", ServiceState.Starting, "正在启动文字识别…");

            UpdateProgress("正在启动文字识别…");

            var ocr = _services?.GetService<Sydario.DocumentVision.Abstractions.ITextExtractionEngine>();
            if (ocr is null)
            {
                UpdateServiceStatus("文档识别引擎", ServiceState.Warning, "文字识别服务未注册");
                _logManager.AddLog("⚠️ 未解析到 ITextExtractionEngine");
                return;
            }

            // Warm-up gets 180 seconds; availability is read afterwards, so a warm-up that
            // completes without error can still leave the engine unavailable.
            await ExecuteWithTimeoutAsync(
                ocr.EnsureInitializedAsync(CancellationToken.None), "文档识别引擎预热", 180);

            if (ocr.IsAvailable)
            {
                UpdateServiceStatus("文档识别引擎", ServiceState.Running, "可正常使用文档与图片文字识别");
                _logManager.AddLog($"✅ 文档识别引擎已预热就绪: {ocr.EngineId}");
                return;
            }

            // Only the out-of-process engine exposes a last error; other engine types get the
            // shorter log line.
            var ocrLastErrorText = ocr is Sydario.DocumentVision.Engines.OutOfProcessOcrEngine oop
                ? oop.LastError
                : null;
            UpdateServiceStatus("文档识别引擎", ServiceState.Warning, "文字识别暂时不可用（不影响其他功能）");
            _logManager.AddLog(string.IsNullOrWhiteSpace(ocrLastErrorText)
                ? "⚠️ 文档识别引擎预热后仍不可用"
                : $"⚠️ 文档识别引擎预热后仍不可用: {ocrLastErrorText}");
        }
        catch (TimeoutException ex)
        {
            UpdateServiceStatus("文档识别引擎", ServiceState.Warning, "文字识别启动超时（不影响其他功能）");
            _logManager.AddLog($"⏰ 文档识别预热超时: {ex.Message}");
        }
        catch (Exception ex)
        {
            UpdateServiceStatus("文档识别引擎", ServiceState.Warning, "文字识别暂时不可用（不影响其他功能）");
            _logManager.AddLog($"⚠️ 文档识别预热异常: {ex.Message}");
        }
        finally
        {
            _performanceMonitor.RecordPhaseEnd("文档识别引擎自检");
        }
    }

    /// <summary>
    /// 探测文档识别运行时文件：
    /// <list type="number">
    /// <item><description>Worker 入口（<c>Sydario.DocumentVision.Worker.exe</c>）</description></item>
    /// <item><description>PaddlePaddle 原生库（<c>paddle_inference_c.dll</c>）</description></item>
    /// <item><description>PaddleOCR 文本 DLL（<c>Sdcb.PaddleOCR.Models.LocalV*.dll</c>）</description></item>
    /// </list>
    /// </summary>
    private static (bool ok, string uiSummary, IReadOnlyList<string> lines) ProbeDocumentVisionRuntimeFiles()
    {
        // The worker executable is required first; without it the probe stops with one line and
        // false.
        var lines = new List<string>();
        var workerDir = Path.Combine(AppContext.BaseDirectory, "document-vision-worker");
        var worker = Path.Combine(workerDir, "Sydario.DocumentVision.Worker.exe");
        var nativeDir = Path.Combine(workerDir, "runtimes", "win-x64", "native");

        if (!File.Exists(worker))
        {
            lines.Add($"缺少 Sydario.DocumentVision.Worker.exe @ {worker}");
            return (false, "文字识别组件缺失", lines);
        }

        lines.Add($"Worker: {worker}");

        // The native Paddle library may sit in the worker folder or under runtimes\win-x64\native;
        // the first existing path wins.
        var paddleNativeCandidates = new[]
        {
            Path.Combine(workerDir, "paddle_inference_c.dll"),
            Path.Combine(nativeDir, "paddle_inference_c.dll")
        };
        var paddleNative = paddleNativeCandidates.FirstOrDefault(File.Exists);
        if (paddleNative is not null)
        {
            lines.Add($"paddle_inference_c.dll: {paddleNative}");
        }
        else
        {
            lines.Add("Worker 目录缺少 paddle_inference_c.dll");
        }

        var paddleOcrModelPresent = Sydario.DocumentVision.Engines.DocumentVisionPaths.HasOcrModelDll(workerDir);
        if (paddleOcrModelPresent)
        {
            lines.Add("OCR 模型 DLL 已就绪");
        }
        else
        {
            lines.Add("缺少 Sdcb.PaddleOCR.Models.LocalV*.dll（请从 CDN 拉取 document-vision-runtime）");
        }

        // Both the native library and an OCR model DLL must be present for ok; a missing one is
        // still listed in lines.
        var ok = paddleNative is not null && paddleOcrModelPresent;
        return (ok,
            ok ? "文字识别组件文件齐全" : "文字识别组件不完整",
            lines);
    }

    /// <summary>
    /// 自检失败后将尚未探测的组件标为「已跳过」，避免界面永久停在探测中。
    /// </summary>
    private void MarkRemainingServicesSkippedAfterSelfCheckFailure()
    {
        // Every row except the self-check goes back to Unknown with a skipped message. With one
        // failed self-check row, progress shows 1 of 10 done, 10 percent.
        foreach (var service in Services)
        {
            if (service.Name == "程序启动自检")
            {
                continue;
            }

            UpdateServiceStatus(service.Name, ServiceState.Unknown, "自检未通过，已跳过");
        }
    }

    /// <summary>
    /// 自检失败时把全量启动日志 + 故障摘要落到临时目录，并弹窗指路。
    /// </summary>
    private void ReportSelfCheckFailureToUi(
        string overallStatus,
        string progressLabel,
        string dialogTitle,
        string? extraDetail = null)
    {
        // The dump is written before the dialog so its path can be shown; it is written on the
        // calling thread.
        var dumpPath = PersistStartupDiagnosticsDump();
        var summary = SummarizeRecentFailureLines(maxLines: 6);
        // When no log line matched the failure filters, the caller's detail text becomes the
        // dialog summary instead.
        if (string.IsNullOrWhiteSpace(summary) && !string.IsNullOrWhiteSpace(extraDetail))
        {
            summary = extraDetail!.Trim();
        }

        // BeginInvoke means the caller returns before the dialog is shown; the UI is marked
        // finished and not launchable before the dialog appears.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            OverallStatus = overallStatus;
            _isInitializing = false;
            _initializationCompleted = true;
            CanLaunchSydario = false;
            RecalculateProgressFromServices(progressLabel);
            var body = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(summary))
            {
                body.AppendLine(summary);
                body.AppendLine();
            }

            body.AppendLine("完整诊断已写入（可用记事本打开）：");
            body.AppendLine(dumpPath);
            body.AppendLine();
            body.AppendLine("处理后请点击「刷新状态」重试。");
            MessageBox.Show(
                body.ToString(),
                dialogTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        });
    }

    /// <summary>
    /// Invoke blocks the calling thread until the user answers and, if chosen, the restart has been
    /// requested.
    /// </summary>
    private void OfferRebootForWslPlatform(string detail)
    {
        var dumpPath = PersistStartupDiagnosticsDump();
        Application.Current.Dispatcher.Invoke(() =>
        {
            OverallStatus = "请重启计算机以完成虚拟机平台 / WSL 启用";
            _isInitializing = false;
            _initializationCompleted = true;
            CanLaunchSydario = false;
            RecalculateProgressFromServices("需要重启");
            var restart = MessageBox.Show(
                detail.Trim() + Environment.NewLine + Environment.NewLine +
                "系统组件已写入，需要重启后才能创建虚拟机。" + Environment.NewLine +
                "点击「是」：Sydario 将自动重启；重启后再打开即可继续。" + Environment.NewLine +
                Environment.NewLine + "诊断文件：" + dumpPath + Environment.NewLine + Environment.NewLine + "是否立即重启？",
                "需要重启",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes);
            // Declining leaves the finished, not-launchable state set above; nothing else changes.
            if (restart != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "shutdown",
                    Arguments = "/r /f /t 5 /c \"Sydario：重启以完成虚拟机平台 / WSL 启用\"",
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
                _logManager.AddLog("ℹ️ 已请求 5 秒后重启系统");
            }
            catch (Exception ex)
            {
                _logManager.AddLog($"⚠️ 无法自动重启，请手动重启：{ex.Message}");
                MessageBox.Show(
                    $"无法自动重启，请手动重启计算机后再打开 Sydario。\n{ex.Message}",
                    "需要重启",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        });
    }

    /// <summary>
    /// True when the text contains any listed marker, ordinal for the Chinese phrases and
    /// case-insensitive for the codes; otherwise it falls back to the OS pending-reboot check, so
    /// even empty text can return true.
    /// </summary>
    private static bool LooksLikeNeedsRebootForWslPlatform(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            if (text.Contains("HCS_E_SERVICE_NOT_AVAILABLE", StringComparison.OrdinalIgnoreCase)
                || text.Contains("未安装所需的特性", StringComparison.Ordinal)
                || text.Contains("CreateVm/HCS", StringComparison.OrdinalIgnoreCase)
                || text.Contains("虚拟机平台", StringComparison.Ordinal)
                || text.Contains("虚拟机计算服务", StringComparison.Ordinal)
                || text.Contains("请重启", StringComparison.Ordinal)
                || text.Contains("尚未完全就绪", StringComparison.Ordinal)
                || text.Contains("待重启", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return IsOsRebootPending();
    }

    /// <summary>
    /// The presence of either the servicing RebootPending key or the update RebootRequired key
    /// counts; any registry error is treated as no pending reboot.
    /// </summary>
    private static bool IsOsRebootPending()
    {
        try
        {
            using var servicingRebootKey = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            using var updateRebootKey = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            return servicingRebootKey is not null || updateRebootKey is not null;
        }
        catch
        {
            return false;
        }
    }

    private static string GetSydarioTempDir()
    {
        // A non-blank SYDARIO_TEMP overrides %TEMP%\Sydario. The directory is created on every
        // call; CreateDirectory does nothing if it already exists.
        var dir = Environment.GetEnvironmentVariable("SYDARIO_TEMP");
        if (string.IsNullOrWhiteSpace(dir))
        {
            dir = Path.Combine(Path.GetTempPath(), "Sydario");
        }

        Directory.CreateDirectory(dir);
        return dir;
    }

    private string PersistStartupDiagnosticsDump()
    {
        // The same file name is used each time, so a new dump overwrites the previous one.
        var path = Path.Combine(GetSydarioTempDir(), "startup-selfcheck.log");
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Sydario startup self-check dump @ {DateTime.Now:O}");
            sb.AppendLine($"InternalBuild={false}");
            sb.AppendLine();
            // The dump uses eight summary lines, while the dialog summary uses six.
            var summary = SummarizeRecentFailureLines(maxLines: 8);
            if (!string.IsNullOrWhiteSpace(summary))
            {
                sb.AppendLine("----- failure summary -----");
                sb.AppendLine(summary);
                sb.AppendLine();
            }

            sb.AppendLine("----- full startup log -----");
            foreach (var line in Logs)
            {
                sb.AppendLine(line);
            }

            // Appends the WSL helper's own log from the same temp folder when it exists.
            var ensureLog = Path.Combine(GetSydarioTempDir(), "ensure-wsl.log");
            if (File.Exists(ensureLog))
            {
                sb.AppendLine();
                sb.AppendLine("----- ensure-wsl.log -----");
                sb.AppendLine(File.ReadAllText(ensureLog));
            }

            File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
            _logManager.AddLog($"📝 自检诊断已写入: {path}");
        }
        catch (Exception ex)
        {
            _logManager.AddLog($"⚠️ 无法写入自检诊断文件: {ex.Message}");
        }

        // The path is returned even if writing failed, so the dialog may point at a missing or
        // older file; the failure itself is logged.
        return path;
    }

    private string SummarizeRecentFailureLines(int maxLines = 6)
    {
        try
        {
            // Timestamps are stripped, blank lines and CDN progress noise are dropped, and only
            // lines with a failure marker or keyword are kept; TakeLast keeps the newest maxLines
            // of them.
            var picked = Logs
                .Select(StripLogTimestamp)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Where(l => !IsCdnProgressNoise(l))
                .Where(l => l.Contains('❌')
                    || l.Contains("失败", StringComparison.Ordinal)
                    || l.Contains("未通过", StringComparison.Ordinal)
                    || l.Contains("超时", StringComparison.Ordinal)
                    || l.Contains("缺失", StringComparison.Ordinal)
                    || l.Contains("不可见", StringComparison.Ordinal)
                    || l.Contains("无法启动", StringComparison.Ordinal)
                    || l.Contains("未启用虚拟化", StringComparison.Ordinal)
                    || l.Contains("错误代码", StringComparison.Ordinal)
                    || l.Contains("wsl 输出", StringComparison.OrdinalIgnoreCase)
                    || l.Contains("Wsl/", StringComparison.OrdinalIgnoreCase))
                .TakeLast(maxLines)
                .ToList();
            if (picked.Count == 0)
            {
                return "";
            }

            return string.Join(Environment.NewLine, picked);
        }
        catch
        {
            // Any exception while reading the log yields an empty summary, which callers treat as
            // no details.
            return "";
        }
    }

    /// <summary>
    /// 判断日志行是否为 CDN 进度噪声（生成故障摘要时过滤）。
    /// 带 ❌ / 失败 的行始终保留。
    /// </summary>
    private static bool IsCdnProgressNoise(string line)
    {
        // Only lines tagged [CDN] can be noise; untagged lines always pass.
        if (!line.Contains("[CDN]", StringComparison.Ordinal)) return false;
        // CDN lines reporting failure are kept in the summary regardless of the progress words
        // below.
        if (line.Contains("失败", StringComparison.Ordinal) || line.Contains("校验失败", StringComparison.Ordinal) || line.Contains('❌')) return false;
        // Example: a [CDN] line with "12 MB / 40 MB" contains " / " and is dropped as byte
        // progress.
        return line.Contains(" / ", StringComparison.Ordinal) ||
               line.Contains("开始下载", StringComparison.Ordinal) ||
               line.Contains("校验 SHA256", StringComparison.Ordinal) ||
               line.Contains("下载完成", StringComparison.Ordinal) ||
               line.Contains("组件就绪", StringComparison.Ordinal) ||
               line.Contains("解压到", StringComparison.Ordinal) ||
               line.Contains("正在获取", StringComparison.Ordinal);
    }

    private static string StripLogTimestamp(string line)
    {
        // Strips a ten-character prefix with brackets at positions 0 and 9, for example
        // "[12:34:56] ✅ ok" becomes "✅ ok"; shorter or differently shaped lines are only trimmed.
        if (line.Length > 11 && line[0] == '[' && line[9] == ']')
        {
            return line[10..].Trim();
        }

        return line.Trim();
    }

    private static string TruncateForStatus(string text, int maxChars)
    {
        // Line breaks become spaces first so the result stays a single status line.
        var t = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Keeps maxChars minus one characters plus an ellipsis, so a 200-character text with limit
        // 140 becomes 139 characters and "…", 140 in total; maxChars must be at least 1.
        return t.Length <= maxChars ? t : t[..(maxChars - 1)] + "…";
    }

    /// <summary>
    /// 把本机端口连通检查结果映射到子组件状态行（健康/修复/异常）。
    /// </summary>
    private void ApplyHostPortsResultToUi(HostConnectivityResult result)
    {
        // Healthy and Repaired both count as passed, an unhealthy service is a warning, a
        // cancelled elevation is Failed, and every other outcome, including the Failed results
        // built by the caller, becomes Error.
        switch (result.Outcome)
        {
            case HostConnectivityOutcome.Healthy:
                UpdateServiceStatus("本机端口连通", ServiceState.Passed, result.Message);
                break;

            case HostConnectivityOutcome.Repaired:
                UpdateServiceStatus("本机端口连通", ServiceState.Passed, result.Message);
                break;

            case HostConnectivityOutcome.ServiceUnhealthy:
                UpdateServiceStatus("本机端口连通", ServiceState.Warning, result.Message);
                break;

            case HostConnectivityOutcome.ElevationCancelled:
                UpdateServiceStatus("本机端口连通", ServiceState.Failed, result.Message);
                break;

            default:
                UpdateServiceStatus("本机端口连通", ServiceState.Error, result.Message);
                break;
        }
    }

    /// <summary>
    /// 更新服务状态（确保在UI线程中执行）
    /// </summary>
    private void UpdateServiceStatus(string serviceName, ServiceState state, string message = "")
    {
        // Safe to call from any thread because the work is posted to the dispatcher; an unknown
        // name changes no row but still recalculates progress.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            var service = Services.FirstOrDefault(s => s.Name == serviceName);
            if (service != null)
            {
                service.State = state;
                service.Message = message;
                service.LastUpdate = DateTime.Now;
            }
            RecalculateProgressFromServices(null);
        });
    }

    /// <summary>
    /// 带超时的异步操作执行
    /// </summary>
    private async Task<T> ExecuteWithTimeoutAsync<T>(Task<T> task, string operationName, int timeoutSeconds = 30)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            // WaitAsync stops waiting when the token fires but does not stop the awaited task,
            // which keeps running in the background.
            return await task.WaitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            _logManager.AddLog($"⏰ {operationName} 操作超时");
            throw new TimeoutException($"{operationName} 操作超时 ({timeoutSeconds}秒)");
        }
    }

    // 无返回值操作的超时包装
    private async Task ExecuteWithTimeoutAsync(Task task, string operationName, int timeoutSeconds = 30)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            await task.WaitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            _logManager.AddLog($"⏰ {operationName} 操作超时");
            throw new TimeoutException($"{operationName} 操作超时 ({timeoutSeconds}秒)");
        }
    }

    /// <summary>
    /// CDN 进度展示：逐字节进度只更新状态行与进度文本，阶段变化时写入日志。
    /// </summary>
    private IProgress<Sydario.AssetDistribution.Models.AcquireProgress> CreateCdnUiProgress(string? serviceName)
    {
        // Each progress object has its own lastLogged, so stage lines are de-duplicated per call
        // site, not globally.
        string? lastLogged = null;
        return new Progress<Sydario.AssetDistribution.Models.AcquireProgress>(p =>
        {
            var uiLine = TruncateForStatus(CdnAcquireProgressFormatter.FormatUi(p), 160);
            // Byte ticks and repeats of the previous stage line are not logged, but every report
            // still updates the row and the status text.
            if (!CdnAcquireProgressFormatter.IsByteTick(p) && !string.Equals(uiLine, lastLogged, StringComparison.Ordinal))
            {
                lastLogged = uiLine;
                _logManager.AddLog($"[CDN] {uiLine}");
            }

            if (!string.IsNullOrWhiteSpace(serviceName))
            {
                UpdateServiceStatus(serviceName, ServiceState.Starting, uiLine);
            }

            UpdateProgress(uiLine);
        });
    }

    private void UpdateProgress(string text, int value)
    {
        UpdateProgress(text);
    }

    private void UpdateProgress(string text)
    {
        // Only recomputes the percentage from row states and uses the text as the activity label.
        _ = Application.Current.Dispatcher.BeginInvoke(() =>
            {
                RecalculateProgressFromServices(text);
            });
    }

    private void RecalculateProgressFromServices(string? activityText)
    {
        // Progress is derived purely from row states; total is at least 1, so an empty list gives
        // 0 percent rather than a division by zero.
        var visible = Services.Where(s => s.IsVisible).ToList();
        var total = Math.Max(1, visible.Count);
        // Any state other than Unknown or Starting counts as done, so Warning, Failed and Error
        // rows all advance the bar.
        var done = visible.Count(s => s.State is not ServiceState.Unknown and not ServiceState.Starting);
        // Example: 3 finished rows out of 10 gives 30 percent and the text "（3/10）" after the
        // activity label.
        var percent = (int)Math.Round(done * 100.0 / total);
        if (percent < 0)
        {
            percent = 0;
        }

        if (percent > 100)
        {
            percent = 100;
        }

        ProgressValue = percent;
        ProgressText = !string.IsNullOrWhiteSpace(activityText)
            ? $"{activityText}（{done}/{total}）"
            : $"启动进度：已完成 {done}/{total}";
        // The bar shows while initializing or while unfinished below 100 percent, but completion
        // always hides it.
        ShowProgress = _isInitializing || (!_initializationCompleted && percent < 100);
        if (_initializationCompleted)
        {
            ShowProgress = false;
        }
    }

    /// <summary>定时刷新服务状态（每5秒）</summary>
    private void Timer_Tick(object? sender, EventArgs e)
    {
        // 仅更新 LastUpdate 触发UI刷新（Message 不覆盖，由状态事件驱动）
        foreach (var service in Services)
        {
            // Touching LastUpdate on each row is enough for row bindings to refresh; Message and
            // State are left alone.
            service.LastUpdate = DateTime.Now;
        }
    }

    private async Task RefreshStatusAsync()
    {
        // Ignored while any run, the initial one included, is still in progress.
        if (_isInitializing)
        {
            return;
        }

        _isInitializing = true;
        OverallStatus = "正在刷新状态...";
        
        _logManager.AddLog("开始刷新服务状态...");
        
        // Reruns the whole sequence on the existing rows; InitializeServices is not called, so
        // rows keep their previous states until a step updates them.
        await InitializeServicesAsync();
        
        _isInitializing = false;
        OverallStatus = "状态刷新完成";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
