/*
 * Runs the desktop shell around a tray icon, with two primary windows (the startup page and the
 * workspace) and a single settings window. Public entry points, called from the tray, the
 * single-instance listener or other services, check the exit flag and then marshal onto the WPF
 * dispatcher. There the Core methods create a window on first use, hide the other primary window
 * and bring theirs forward. The workspace is reached only when the required-models gate passes,
 * and activation also needs services reported ready. Closing a primary window only hides it, until
 * PrepareForProcessExit sets the exit flag.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Services;

namespace Sydario.App.Shell;

public sealed class AppShell : IAppShell, ISettingsHost
{
    /// <summary>
    /// Locks only _isExiting and _servicesReady, which public members read or write before
    /// marshalling to the UI thread; the window fields are not locked.
    /// </summary>
    private readonly object _gate = new();
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private MainWindow? _startupWindow;
    private WorkspaceWindow? _workspaceWindow;
    private SettingsWindow? _settingsWindow;
    private bool _isExiting;
    private bool _servicesReady;

    public bool IsServicesReady
    {
        get
        {
            lock (_gate)
            {
                return _servicesReady;
            }
        }
    }

    public bool IsExiting
    {
        get
        {
            lock (_gate)
            {
                return _isExiting;
            }
        }
    }
    
    public void Initialize()
    {
        // The app lives in the tray, so hiding every window must not end the process; shutdown has
        // to be requested explicitly, as ExitApplication does.
        System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        // The tray icon must exist first, because UpdateTrayTooltip returns early while
        // _notifyIcon is null.
        CreateTrayIcon();
        ShowStartupWindow();
        UpdateTrayTooltip();
    }

    public void NotifyServicesReady(bool ready)
    {
        lock (_gate)
        {
            _servicesReady = ready;
        }

        UpdateTrayTooltip();
    }

    public void ShowOrActivatePrimaryWindow()
    {
        if (IsExiting)
        {
            return;
        }

        // The task is discarded, so the call returns at the first await; gate failures already
        // become false inside AreRequiredModelsReadyAsync.
        InvokeOnUi(() => _ = ShowOrActivatePrimaryWindowAsync());
    }

    public void ShowStartupWindow()
    {
        if (IsExiting)
        {
            return;
        }

        InvokeOnUi(ShowStartupWindowCore);
    }

    public void ShowWorkspaceWindow()
    {
        if (IsExiting)
        {
            return;
        }

        // Unlike ShowOrActivatePrimaryWindow, this path ignores service readiness and checks only
        // the model gate, warning the user when it fails.
        InvokeOnUi(() => _ = ShowWorkspaceIfModelsReadyAsync());
    }

    /// <summary>
    /// 通用激活语义（单实例重启等场景）：
    /// 服务未就绪 → 留在启动页（含证据包/启动画面）；服务已就绪 → 必需模型已齐才进工作台。
    /// </summary>
    private async Task ShowOrActivatePrimaryWindowAsync()
    {
        if (!IsServicesReady)
        {
            ShowStartupWindowCore();
            return;
        }

        if (await AreRequiredModelsReadyAsync())
        {
            ShowWorkspaceWindowCore();
        }
        else
        {
            ShowStartupWindowCore();
            await RefreshStartupModelGateUiAsync();
        }
    }

    private async Task ShowWorkspaceIfModelsReadyAsync()
    {
        if (await AreRequiredModelsReadyAsync())
        {
            ShowWorkspaceWindowCore();
            return;
        }

        ShowStartupWindowCore();
        await RefreshStartupModelGateUiAsync();
        MessageBox.Show(
            "请先配置智能路由模型与深度思考模型后，再进入对话工作台。",
            "必需模型未就绪",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Yields false when the current Application is not App or evaluation throws, and true when no
    /// IRequiredModelsGate is registered, so a missing gate never blocks the workspace.
    /// </summary>
    private async Task<bool> AreRequiredModelsReadyAsync()
    {
        try
        {
            if (Application.Current is not App app)
            {
                return false;
            }

            var gate = app.Services.GetService<IRequiredModelsGate>();
            if (gate is null)
            {
                return true;
            }

            // ConfigureAwait(true) keeps the continuation on the dispatcher thread, which callers
            // need because they show windows after awaiting.
            var result = await gate.EvaluateAsync().ConfigureAwait(true);
            return result.IsReady;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing if the startup window was never created; exceptions are swallowed so the
    /// fallback to the startup page still completes.
    /// </summary>
    private async Task RefreshStartupModelGateUiAsync()
    {
        try
        {
            if (_startupWindow is not null)
            {
                await _startupWindow.RefreshRequiredModelsGateAsync().ConfigureAwait(true);
            }
        }
        catch
        {
            // 启动门禁 UI 刷新失败不阻断返回启动页
        }
    }

    public void OpenSettings()
    {
        if (IsExiting)
        {
            return;
        }

        InvokeOnUi(() =>
        {
            try
            {
                if (_settingsWindow is not null)
                {
                    ShowWindow(_settingsWindow);
                    return;
                }

                // EnsureHostWindow may create and show the startup window when none exists, so
                // settings always gets an owner.
                var owner = EnsureHostWindow();
                _settingsWindow = new SettingsWindow(this, owner);
                // Clearing the field on Closed makes the next OpenSettings build a fresh window
                // instead of reusing a closed one.
                _settingsWindow.Closed += (_, _) => _settingsWindow = null;
                _settingsWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开设置时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });
    }

    public void ExitApplication()
    {
        if (IsExiting)
        {
            return;
        }

        InvokeOnUi(() =>
        {
            // Checked again because the flag may have been set between the outer check and this
            // delegate running on the UI thread.
            if (IsExiting)
            {
                return;
            }

            var confirm = MessageBox.Show(
                "确定退出 Sydario 吗？\n\n退出后本地服务进程将结束，托盘图标也会消失。",
                "退出 Sydario",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // Runs before Shutdown so the Closing handlers see the exit flag, stop cancelling, and
            // the windows can really close.
            PrepareForProcessExit();
            Application.Current.Shutdown();
        });
    }

    /// <summary>
    /// A restart needs the same teardown as exit, mainly freeing the single-instance mutex for the
    /// new process; shutting down is left to the caller.
    /// </summary>
    public void PrepareForProcessRestart()
    {
        PrepareForProcessExit();
    }

    public void DisposeTray()
    {
        try
        {
            if (_notifyIcon is not null)
            {
                // Hiding before Dispose removes the icon from the notification area; nulling the
                // field makes a repeated call do nothing.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }
        catch
        {
            // 托盘图标释放失败不影响进程退出
        }
    }

    public string CurrentSessionId => SettingsHostActions.GetOrCreatePersistentSessionId();

    public void OpenModelManagementWindow()
    {
        SettingsHostActions.OpenModelManagementWindow(EnsureHostWindow());
    }

    public void OpenModelTrainingWindow()
    {
        SettingsHostActions.OpenModelTrainingWindow(EnsureHostWindow());
    }

    public void RefreshIdentityDisplayLabels()
    {
        _workspaceWindow?.RefreshIdentityDisplayLabels();
    }

    public Task ReloadConversationHistoryAfterImportAsync()
    {
        return _workspaceWindow is not null
            ? _workspaceWindow.ReloadConversationHistoryAfterImportAsync()
            : Task.CompletedTask;
    }

    public void RestartToStartupAfterDataReset()
    {
        SettingsHostActions.RestartToStartupAfterDataReset(ResolveSettingsHostWindow());
    }

    private void PrepareForProcessExit()
    {
        lock (_gate)
        {
            // Set before the tray and guard are torn down, so tray or activation requests arriving
            // during teardown return early.
            _isExiting = true;
        }

        DisposeTray();
        // Disposes the activation event, which ends the listener thread, and releases the mutex
        // for a later instance.
        SingleInstanceGuard.Release();
    }

    private void ShowStartupWindowCore()
    {
        if (_startupWindow is null)
        {
            _startupWindow = new MainWindow();
            _startupWindow.Closing += StartupWindow_Closing;

            if (Application.Current.MainWindow is null)
            {
                Application.Current.MainWindow = _startupWindow;
            }
        }

        // Keeps only one primary window visible; ShowWorkspaceWindowCore does the mirror step for
        // the startup page.
        if (_workspaceWindow?.IsVisible == true)
        {
            _workspaceWindow.Hide();
        }

        ShowWindow(_startupWindow);
    }

    private void ShowWorkspaceWindowCore()
    {
        if (_workspaceWindow is null)
        {
            _workspaceWindow = new WorkspaceWindow();
            _workspaceWindow.Closing += WorkspaceWindow_Closing;
        }

        if (_startupWindow?.IsVisible == true)
        {
            _startupWindow.Hide();
        }

        ShowWindow(_workspaceWindow);
    }

    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("打开工作台", null, (_, _) => ShowOrActivatePrimaryWindow());
        menu.Items.Add("设置", null, (_, _) => OpenSettings());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => ExitApplication());

        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Visible = true,
            Text = "Sydario",
            ContextMenuStrip = menu
        };

        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                ShowOrActivatePrimaryWindow();
            }
        };
    }

    private void UpdateTrayTooltip()
    {
        if (_notifyIcon is null)
        {
            return;
        }

        try
        {
            _notifyIcon.Text = IsServicesReady
                ? "Sydario（服务已就绪）"
                : "Sydario（服务启动中…）";
        }
        catch
        {
            // Tooltip 文本长度受 NotifyIcon 限制，异常时忽略
        }
    }

    private void StartupWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // During exit the close goes ahead; otherwise it is cancelled below and the window only
        // hides.
        if (IsExiting)
        {
            return;
        }

        // 点窗口 X：只隐藏，回托盘
        e.Cancel = true;
        _startupWindow?.Hide();
    }

    private void WorkspaceWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (IsExiting)
        {
            return;
        }

        // 点窗口 X：只隐藏，回托盘
        e.Cancel = true;
        _workspaceWindow?.Hide();
    }

    private static void ShowWindow(Window window)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        // Toggling Topmost on and off lifts the window above others without leaving it pinned on
        // top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// Prefers a visible workspace, then a visible startup window, then an existing hidden one in
    /// that order; null when neither has been created.
    /// </summary>
    private Window ResolveSettingsHostWindow()
    {
        if (_workspaceWindow?.IsVisible == true)
        {
            return _workspaceWindow;
        }

        if (_startupWindow?.IsVisible == true)
        {
            return _startupWindow;
        }

        return (System.Windows.Window?)_workspaceWindow ?? (System.Windows.Window?)_startupWindow!;
    }

    private Window EnsureHostWindow()
    {
        var window = ResolveSettingsHostWindow();
        if (window is not null)
        {
            return window;
        }

        ShowStartupWindowCore();
        return _startupWindow!;
    }

    /// <summary>
    /// Drops the action when no Application exists; runs it inline on the dispatcher thread,
    /// otherwise blocks the caller with Dispatcher.Invoke until it finishes.
    /// </summary>
    private static void InvokeOnUi(Action action)
    {
        var app = System.Windows.Application.Current;
        if (app == null)
        {
            return;
        }

        if (app.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            app.Dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// Tries an embedded resource ending in sydario.ico, then the running executable's associated
    /// icon, then a copy of the system application icon.
    /// </summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        var assembly = typeof(AppShell).Assembly;
        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            if (!resourceName.EndsWith("sydario.ico", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                // The icon is loaded at 16x16 for the tray. The first resource whose name ends
                // with sydario.ico is used.
                return new System.Drawing.Icon(stream, 16, 16);
            }
        }

        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(processPath))
        {
            using var fallback = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
            if (fallback is not null)
            {
                return new System.Drawing.Icon(fallback, 16, 16);
            }
        }

        // Clone gives a separate Icon, so the shared SystemIcons instance is not handed to the
        // NotifyIcon.
        return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
    }
}
