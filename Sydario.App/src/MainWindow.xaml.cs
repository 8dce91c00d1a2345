/*
 * Startup window that binds to a StartupViewModel taken from the app's service provider. It keeps
 * the view model's ModelsReady flag in step with an optional required-models gate and launches the
 * workspace once that gate reports ready. The gate is checked again whenever the window is
 * activated, becomes visible, or CanLaunchSydario changes, and the check is skipped while
 * launching is not allowed. As a settings host it passes most requests to SettingsHostActions and
 * treats the rest as no-ops. Settings and workspace windows go through the app shell when one
 * exists; otherwise this window creates them itself.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Sydario.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Configuration;
using Sydario.App;
using Sydario.App.Services;

namespace Sydario.App
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, ISettingsHost
    {
        /// <summary>
        /// Set in the constructor; stays null only if setup threw before the lookup.
        /// </summary>
        private StartupViewModel? _viewModel;
        /// <summary>
        /// The one settings window this window opened itself; it is cleared when that window
        /// closes, so the next click creates a new one.
        /// </summary>
        private SettingsWindow? _settingsWindow;
        private IDebugSwitchService? _debugSwitch;

        /// <summary>
        /// Optional; when it is absent, refreshes do nothing and launching skips the readiness
        /// check.
        /// </summary>
        private IRequiredModelsGate? _requiredModelsGate;
        public MainWindow()
        {
            // Any failure during setup is shown in a message box with its type and stack trace,
            // and the window is then closed instead of being shown half-built.
            try
            {
                InitializeComponent();

                // 窗口设置
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;

                // 从DI容器获取ViewModel
                var services = ((App)Application.Current).Services;
                // GetRequiredService throws if StartupViewModel is not registered, which lands in
                // the catch below; the debug switch and the gate use GetService and may be null.
                _viewModel = services.GetRequiredService<StartupViewModel>();
                DataContext = _viewModel;
                _debugSwitch = services.GetService<IDebugSwitchService>();
                _requiredModelsGate = services.GetService<IRequiredModelsGate>();

                InitializeStartupDebugLogHost();
                ApplyDebugUiLayout();

                if (_debugSwitch != null)
                {
                    _debugSwitch.Changed += (_, _) =>
                    {
                        // 确保在UI线程应用
                        Dispatcher.Invoke(ApplyDebugUiLayout);
                    };
                }

                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                }

                // Activation and becoming visible both run the gate again, so changes made in
                // another window, such as model management, are picked up when the user returns.
                Activated += async (_, _) =>
                {
                    await RefreshRequiredModelsGateAsync();
                };

                IsVisibleChanged += async (_, _) =>
                {
                    // IsVisibleChanged also fires when the window is hidden; only the change to
                    // visible triggers a refresh.
                    if (IsVisible)
                    {
                        await RefreshRequiredModelsGateAsync();
                    }
                };
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"MainWindow 初始化失败:\n\n错误: {ex.Message}\n\n类型: {ex.GetType().Name}\n\n堆栈跟踪:\n{ex.StackTrace}",
                    "初始化错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StartupViewModel.IsDevelopmentMode) ||
                e.PropertyName == nameof(StartupViewModel.ShowSystemLogs))
            {
                ApplyDebugUiLayout();
            }
            if (e.PropertyName == nameof(StartupViewModel.CanLaunchSydario))
            {
                // The returned task is not awaited, so the property-change notification returns
                // without waiting for the gate.
                RefreshRequiredModelsGateAsync();
            }
        }

        public async System.Threading.Tasks.Task RefreshRequiredModelsGateAsync()
        {
            // While launching is not allowed, ModelsReady keeps whatever value it already has.
            if (_viewModel == null || !_viewModel.CanLaunchSydario) return;
            if (_requiredModelsGate == null) return;

            try
            {
                var status = await _requiredModelsGate.EvaluateAsync();
                // ModelsReady is set through the dispatcher because the continuation after the
                // await is not tied to the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    _viewModel.ModelsReady = status.IsReady;
                });
            }
            catch
            {
                // Any exception from the gate is treated as not ready, and ModelsReady is set to
                // false.
                await Dispatcher.InvokeAsync(() =>
                {
                    _viewModel.ModelsReady = false;
                });
            }
        }

        /// <summary>
        /// Hides the log area by emptying StartupLogHost and collapsing LogColumn to zero width,
        /// and gives ServicesPanel margins of 20 left and right and 10 top and bottom.
        /// </summary>
        private void InitializeStartupDebugLogHost()
        {
            // 启动页中部默认不展示日志控件，日志由主窗口或调试模式承载。
            StartupLogHost.Content = null;
            LogColumn.Width = new GridLength(0);
            ServicesPanel.Margin = new Thickness(20, 10, 20, 10);
        }

        private void ApplyDebugUiLayout()
        {
            // No log UI in startup page.
        }

        /// <summary>
        /// SettingsHostActions returns the stored session id or creates one.
        /// </summary>
        public string CurrentSessionId => SettingsHostActions.GetOrCreatePersistentSessionId();

        public void OpenModelManagementWindow() => SettingsHostActions.OpenModelManagementWindow(this);

        public void OpenModelTrainingWindow() => SettingsHostActions.OpenModelTrainingWindow(this);

        public void RefreshIdentityDisplayLabels()
        {
            // Startup main window has no sidebar identity UI.
        }

        /// <summary>
        /// Nothing here shows conversation history, so the import hook finishes at once.
        /// </summary>
        public System.Threading.Tasks.Task ReloadConversationHistoryAfterImportAsync() =>
            System.Threading.Tasks.Task.CompletedTask;

        public void RestartToStartupAfterDataReset() => SettingsHostActions.RestartToStartupAfterDataReset(this);

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the app shell exists it owns settings; the local _settingsWindow path below
                // is used only without a shell.
                if (System.Windows.Application.Current is App app && app.Shell is not null)
                {
                    app.Shell.OpenSettings();
                    return;
                }

                // Brings an open settings window to the front instead of opening a second one.
                if (_settingsWindow != null)
                {
                    _settingsWindow.Activate();
                    return;
                }

                _settingsWindow = new SettingsWindow(this, null);
                _settingsWindow.Closed += (_, _) => _settingsWindow = null;
                _settingsWindow.Show();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"打开设置时出错: {ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e) => SettingsHostActions.ShowHelp(this);

        private void OpenModelManagement_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _viewModel?.AddLog("📦 打开模型管理（请配置智能路由与深度思考模型）…");
                OpenModelManagementWindow();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"打开模型管理时出错: {ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exceptions from the awaited gate evaluation reach the catch below, so they never escape
        /// this async void handler.
        /// </summary>
        private async void LaunchSydario_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _viewModel?.AddLog("🚀 正在启动 Sydario AI 工作台...");
                if (_requiredModelsGate != null)
                {
                    // The gate is evaluated again here, so the launch decision uses the current
                    // configuration rather than the last stored ModelsReady.
                    var status = await _requiredModelsGate.EvaluateAsync();
                    // When not ready, the flag is cleared, the summary is logged and shown, and
                    // the launch stops.
                    if (!status.IsReady)
                    {
                        _viewModel!.ModelsReady = false;
                        _viewModel.AddLog($"⚠️ {status.SummaryMessage}");
                        System.Windows.MessageBox.Show($"{status.SummaryMessage}\n\n请先打开模型管理完成配置。", "必需模型未就绪",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _viewModel.ModelsReady = true;
                }

				if (System.Windows.Application.Current is App app && app.Shell is not null)
				{
					app.Shell.ShowWorkspaceWindow();
				}
				else
				{
					// Without a shell this window opens the workspace itself and hides instead of
					// closing, so it stays alive.
					new WorkspaceWindow().Show();
					Hide();
				}
				// Logged after either branch completes without throwing.
				_viewModel?.AddLog("✅ Sydario AI 工作台启动成功！");
            }
            catch (Exception ex)
            {
                // Errors from the gate, the shell or window creation are logged and shown, and the
                // startup window stays as it is.
                _viewModel?.AddLog($"❌ 启动工作台时出错: {ex.Message}");
                System.Windows.MessageBox.Show($"启动 Sydario 工作台时出错: {ex.Message}", "启动错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
