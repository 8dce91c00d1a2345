/*
 * Drives a WPF settings window: left-hand navigation switches among panes, and each pane is
 * refreshed from services taken out of the App's dependency-injection container. Buttons that need
 * the base services are gated on readiness. Readiness comes from the App shell, or else from the
 * startup view model, whose CanLaunchSydario notifications re-run the gating. The role and
 * image-generation panes read and save identity and preferences. The data pane runs
 * twice-confirmed destructive resets and then asks the host to restart. The local-storage pane
 * migrates the data root on a background task that can be cancelled. Each window activation
 * refreshes the visible pane again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Services;
using Sydario.App.ViewModels;
using Sydario.App.Configuration;
using Sydario.App.ImageGen;
using Sydario.ModelManagement.Interfaces;
using Microsoft.Win32;

namespace Sydario.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Non-null host given by the caller. It opens the model windows, refreshes identity labels
    /// after an edit, and restarts the app after a data reset.
    /// </summary>
    private readonly ISettingsHost _host;
    /// <summary>
    /// Re-entrancy flag for RefreshTrainingReportAsync. It is set and cleared on the UI thread, so
    /// a second call made while the first is still awaiting returns at once and leaves the report
    /// text to the first call.
    /// </summary>
    private bool _isLoadingReport;
    /// <summary>
    /// 0 means idle and 1 means a models-page refresh is in flight. It is swapped with Interlocked
    /// in RefreshModelsPageAsync and set back to 0 in that method's finally block.
    /// </summary>
    private int _modelsPageRefreshBusy; // Interlocked: avoid overlapping heavy refreshes
    /// <summary>
    /// Key of the pane last passed to ShowPane. The Activated handler uses it to pick which pane to
    /// refresh. It starts as "about", which matches the constructor's first ShowPane call.
    /// </summary>
    private string _currentPane = "about";
    /// <summary>
    /// True while RunDangerousOpAsync runs. ApplyServiceDependentUi then disables all four danger
    /// buttons even when services are ready, so a second destructive operation cannot be started
    /// during the first.
    /// </summary>
    private bool _dangerBusy;
    /// <summary>
    /// Tooltip placed on every gated button while it is disabled. This covers both services not
    /// being ready and a danger operation being busy.
    /// </summary>
    private const string ServicesNotReadyToolTip = "基础服务尚未就绪，请先在启动页等待服务启动完成。";
    /// <summary>
    /// Resolved once in SubscribeServicesReady. It is kept so that the same instance can be
    /// unsubscribed on Closed, and so readiness can fall back to it when the App shell is null.
    /// </summary>
    private StartupViewModel? _startupViewModel;
    /// <summary>
    /// Non-null only while a migration runs. It is created just before the migration starts and
    /// disposed and cleared in the migration's finally block. The cancel button and window closing
    /// both signal it.
    /// </summary>
    private CancellationTokenSource? _migrateCts;

    public SettingsWindow(ISettingsHost host, Window? owner = null)
    {
        // A null host fails construction immediately, before InitializeComponent, so every later
        // use of _host can assume it is present.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        InitializeComponent();
        // An explicit owner wins. Otherwise the host becomes the owner when it is a Window; for a
        // host that is not a window, Owner stays null.
        Owner = owner ?? host as Window;

        AboutVersionTextBlock.Text = $"版本: {GetAppVersion()}";
        InitializeDebugSectionIfNeeded();
        // Subscribing comes before the first gating pass, so a readiness change that arrives right
        // after construction still updates the buttons.
        SubscribeServicesReady();
        ApplyServiceDependentUi();
        // Sets the initial pane, its navigation highlight and _currentPane in one call.
        ShowPane("about");

        // Each activation re-applies service gating and then refreshes only the visible pane. The
        // about and data panes have no refresh. Local storage is not refreshed here; it reloads
        // only through ShowPane. The awaits run as continuations of this async lambda on the UI
        // thread.
        Activated += async (_, _) =>
        {
            ApplyServiceDependentUi();
            if (_currentPane == "models")
            {
                await RefreshModelsPageAsync();
            }
            else if (_currentPane == "role")
            {
                await RefreshRolePageAsync();
            }
            else if (_currentPane == "system-tools")
            {
                SystemToolsListPane.RefreshToolsList();
            }
            else if (_currentPane == "prompts")
            {
                PromptManagementListPane.RefreshPane();
            }
            else if (_currentPane == "image-gen")
            {
                await RefreshImageGenPageAsync();
            }
        };
        // Detaches the PropertyChanged handler, so the startup view model no longer holds a
        // reference to this closed window.
        Closed += (_, _) => UnsubscribeServicesReady();
        // Closing triggers cancellation of a running migration, without blocking the close.
        Closing += SettingsWindow_Closing;
    }

    private void SettingsWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Only a source that exists and is not yet cancelled is signalled. Closing is not vetoed;
        // the migration sees the token and winds down on its own.
        if (_migrateCts is { IsCancellationRequested: false })
        {
            _migrateCts.Cancel();
            LocalStorageMigrateStatusText.Text = "正在取消迁移…";
        }
    }

    /// <summary>订阅启动页进度，以便在服务已就绪时解除设置页的锁定。</summary>
    private void SubscribeServicesReady()
    {
        // Without the concrete App type there is no container and no subscription.
        // AreBaseServicesReady then also returns false, because its shell check needs App and
        // _startupViewModel stays null.
        if (Application.Current is not App app)
        {
            return;
        }

        // GetService returns null for an unregistered view model. Gating then depends only on the
        // shell, and no change notifications arrive.
        _startupViewModel = app.Services.GetService<Sydario.App.ViewModels.StartupViewModel>();
        if (_startupViewModel != null)
        {
            _startupViewModel.PropertyChanged += StartupViewModel_PropertyChanged;
        }
    }

    private void UnsubscribeServicesReady()
    {
        if (_startupViewModel != null)
        {
            _startupViewModel.PropertyChanged -= StartupViewModel_PropertyChanged;
        }
    }

    private void StartupViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only CanLaunchSydario affects gating; every other startup progress property is ignored.
        if (e.PropertyName != nameof(Sydario.App.ViewModels.StartupViewModel.CanLaunchSydario))
        {
            return;
        }

        // Dispatcher.Invoke runs the gating on the UI thread even when PropertyChanged is raised
        // from another thread. The raising thread waits until the buttons are updated.
        Dispatcher.Invoke(ApplyServiceDependentUi);
    }

    /// <summary>基础服务是否已完成初始化（启动页宣告「加载完成」之后才为 true）。</summary>
    private bool AreBaseServicesReady()
    {
        // When the App has a shell, its IsServicesReady decides alone, even if the startup view
        // model disagrees. The view model is consulted only when Shell is null or App is absent.
        if (Application.Current is App app)
        {
            var shell = app.Shell;
            if (shell is not null)
            {
                return shell.IsServicesReady;
            }
        }

        // "== true" maps both a missing view model and a false flag to not ready.
        return _startupViewModel?.CanLaunchSydario == true;
    }

    /// <summary>服务未就绪时显示顶部提示，并使当前依赖引擎执行/依赖路线选择的按钮不可点击。</summary>
    private void ApplyServiceDependentUi()
    {
        // Computed once per call. The banner and all eight gated buttons therefore reflect the
        // same readiness snapshot.
        var ready = AreBaseServicesReady();
        ServicesNotReadyBanner.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;

        SetServiceGatedButton(EditAgentNameButton, ready);
        SetServiceGatedButton(EditUserAddressButton, ready);
        SetServiceGatedButton(OpenModelManagementButton, ready);
        SetServiceGatedButton(OpenModelTrainingButton, ready);

        // Danger buttons need readiness and no operation in progress. For example, ready=true with
        // _dangerBusy=true gives false, so the buttons show the not-ready tooltip during a reset.
        var dangerEnabled = ready && !_dangerBusy;
        SetServiceGatedButton(ClearUserDataButton, dangerEnabled);
        SetServiceGatedButton(ClearAiModelsButton, dangerEnabled);
        SetServiceGatedButton(ResetRuntimeButton, dangerEnabled);
        SetServiceGatedButton(RestoreFactoryButton, dangerEnabled);
    }

    /// <summary>
    /// A disabled button gets the not-ready tooltip, 0.55 opacity and the arrow cursor. Enabling
    /// clears the tooltip and restores full opacity and the hand cursor, so repeated calls with the
    /// same value change nothing.
    /// </summary>
    private static void SetServiceGatedButton(Button button, bool enabled)
    {
        button.IsEnabled = enabled;
        button.ToolTip = enabled ? null : ServicesNotReadyToolTip;
        button.Opacity = enabled ? 1 : 0.55;
        button.Cursor = enabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
    }

    private void InitializeDebugSectionIfNeeded()
    {
    }

    /// <summary>
    /// Reads the executing assembly's version, for example 1.2.0.0. A null version or any exception
    /// yields the fallback label, so window construction never fails here.
    /// </summary>
    private static string GetAppVersion()
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version?.ToString() ?? "开发版";
        }
        catch
        {
            return "开发版";
        }
    }

    private void NavAbout_Click(object sender, RoutedEventArgs e) => ShowPane("about");
    /// <summary>
    /// Navigation handlers show the pane first and refresh it afterwards. The pane is visible right
    /// away, and the refresh overwrites its old or placeholder content when done.
    /// </summary>
    private void NavSystemTools_Click(object sender, RoutedEventArgs e)
    {
        ShowPane("system-tools");
        SystemToolsListPane.RefreshToolsList();
    }

    private void NavPrompts_Click(object sender, RoutedEventArgs e)
    {
        ShowPane("prompts");
        PromptManagementListPane.RefreshPane();
    }

    /// <summary>
    /// async void is required by the click handler signature. RefreshRolePageAsync catches its own
    /// exceptions, so nothing escapes to the dispatcher from this await.
    /// </summary>
    private async void NavRole_Click(object sender, RoutedEventArgs e)
    {
        ShowPane("role");
        await RefreshRolePageAsync();
    }

    private async void NavImageGen_Click(object sender, RoutedEventArgs e)
    {
        ShowPane("image-gen");
        await RefreshImageGenPageAsync();
    }

    private async void NavModels_Click(object sender, RoutedEventArgs e)
    {
        ShowPane("models");
        await RefreshModelsPageAsync();
    }

    /// <summary>
    /// The data pane shows static content and needs no refresh.
    /// </summary>
    private void NavData_Click(object sender, RoutedEventArgs e) => ShowPane("data");

    /// <summary>
    /// Local storage is reloaded synchronously inside ShowPane.
    /// </summary>
    private void NavLocalStorage_Click(object sender, RoutedEventArgs e) => ShowPane("local-storage");

    /// <summary>
    /// Stores the key, makes at most one pane visible and highlights its navigation button. An
    /// unrecognised key collapses the whole standard container and every pane, with no button
    /// highlighted.
    /// </summary>
    private void ShowPane(string key)
    {
        _currentPane = key;
        // Every key this window navigates to is listed here. A new pane key must be added to this
        // list as well as to the visibility and highlight lines below.
        var isStandard = key is "about" or "system-tools" or "prompts" or "role" or "models" or "data" or "image-gen" or "local-storage";
        StandardSettingsPanes.Visibility = isStandard ? Visibility.Visible : Visibility.Collapsed;
        AboutPane.Visibility = key == "about" ? Visibility.Visible : Visibility.Collapsed;
        SystemToolsPane.Visibility = key == "system-tools" ? Visibility.Visible : Visibility.Collapsed;
        PromptsPane.Visibility = key == "prompts" ? Visibility.Visible : Visibility.Collapsed;
        RolePane.Visibility = key == "role" ? Visibility.Visible : Visibility.Collapsed;
        ImageGenPane.Visibility = key == "image-gen" ? Visibility.Visible : Visibility.Collapsed;
        ModelsPane.Visibility = key == "models" ? Visibility.Visible : Visibility.Collapsed;
        DataPane.Visibility = key == "data" ? Visibility.Visible : Visibility.Collapsed;
        LocalStoragePane.Visibility = key == "local-storage" ? Visibility.Visible : Visibility.Collapsed;
        SetNavSelected(NavAboutButton, key == "about");
        SetNavSelected(NavSystemToolsButton, key == "system-tools");
        SetNavSelected(NavPromptsButton, key == "prompts");
        SetNavSelected(NavRoleButton, key == "role");
        SetNavSelected(NavImageGenButton, key == "image-gen");
        SetNavSelected(NavModelsButton, key == "models");
        SetNavSelected(NavDataButton, key == "data");
        SetNavSelected(NavLocalStorageButton, key == "local-storage");
        // Local storage reloads paths and legacy hints on every entry, including a repeated click
        // on its own button. Any new root typed earlier is discarded.
        if (key == "local-storage")
            RefreshLocalStoragePane();
    }

    private static void SetNavSelected(Button button, bool selected)
    {
        // A selected button gets a newly created solid brush on each call; unselected buttons
        // share the static transparent brush.
        button.Background = selected
            ? new SolidColorBrush(Color.FromRgb(214, 228, 255))
            : Brushes.Transparent;
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void OpenModelManagement_Click(object sender, RoutedEventArgs e)
    {
        // Opening the window is left to the host. The button is gated by ApplyServiceDependentUi,
        // so it can only be clicked when services are ready.
        _host.OpenModelManagementWindow();
    }

    private void OpenModelTraining_Click(object sender, RoutedEventArgs e)
    {
        _host.OpenModelTrainingWindow();
    }

    /// <summary>
    /// Loads the agent name and user address for the role pane. Every early-out path shows the same
    /// product default values, so the labels are never blank. Only the successful path clears the
    /// status text.
    /// </summary>
    private async Task RefreshRolePageAsync()
    {
        try
        {
            // Checked before the container is touched, so the identity service is never called
            // before readiness, even when it is registered.
            if (!AreBaseServicesReady())
            {
                AgentNameValueTextBlock.Text = "Evo";
                UserAddressValueTextBlock.Text = "您";
                RoleConfigStatusTextBlock.Text = "基础服务未就绪，暂无法加载或编辑角色配置。";
                // Warning color for the not-ready state. It stays on the status block until
                // another path sets a color.
                RoleConfigStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(141, 110, 0));
                return;
            }

            // This path writes no status text, so any earlier message remains.
            if (Application.Current is not App app)
            {
                AgentNameValueTextBlock.Text = "Evo";
                UserAddressValueTextBlock.Text = "您";
                return;
            }

            var identity = app.Services.GetService<Sydario.IntelligentRouting.Profile.IAgentIdentityService>();
            // Falls back to a fixed user id when the local identity service is missing or its
            // UserId is null.
            var userId = app.Services.GetService<Sydario.App.Services.ILocalUserIdentityService>()?.UserId ?? "default_user";
            if (identity is null)
            {
                AgentNameValueTextBlock.Text = "Evo";
                UserAddressValueTextBlock.Text = "您";
                RoleConfigStatusTextBlock.Text = "身份服务未配置，显示产品缺省。";
                return;
            }

            // ConfigureAwait(true) resumes on the UI thread. This is required because the lines
            // that follow write to WPF controls.
            var (agentName, userAddress) = await identity.GetIdentityAsync(userId).ConfigureAwait(true);
            AgentNameValueTextBlock.Text = agentName;
            UserAddressValueTextBlock.Text = userAddress;
            // Only the text is cleared. The foreground from an earlier error or success stays and
            // applies to the next text set without a color, such as the identity-missing message
            // above.
            RoleConfigStatusTextBlock.Text = string.Empty;
        }
        catch (Exception ex)
        {
            // Any failure, including one from GetIdentityAsync, is shown in the status block in
            // the error color; the name labels keep their previous values.
            RoleConfigStatusTextBlock.Text = "加载失败：" + ex.Message;
            RoleConfigStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        }
    }

    /// <summary>
    /// Fills the image-generation pane from saved preferences and the service's readiness report.
    /// The acceleration checkbox is usable only when an image-generation model is bound and the
    /// acceleration pack is ready. It appears checked only if the saved preference is also on. For
    /// example, a saved true with no bound model gives a disabled, unchecked box and the bind-model
    /// hint.
    /// </summary>
    private async Task RefreshImageGenPageAsync()
    {
        try
        {
            // Without App the method returns silently and every control keeps its current state.
            if (Application.Current is not App app)
                return;

            var prefs = app.Services.GetService<IUserPreferencesService>();
            var img = app.Services.GetService<IImageGenerationService>();
            if (prefs is null)
            {
                ImageGenStatusText.Text = "偏好服务未就绪。";
                return;
            }

            var pref = await prefs.GetUserPreferencesAsync().ConfigureAwait(true);
            // When the image service is missing, a newly constructed readiness object is used
            // instead of failing, and the page still renders from it.
            var readiness = img is not null ? await img.GetReadinessAsync().ConfigureAwait(true) : new ImageGenReadiness();
            var hasGenModel = !string.IsNullOrWhiteSpace(pref.DefaultImageGenerationModelId);
            ImageAccelCheck.IsEnabled = hasGenModel && readiness.AccelerationReady;
            ImageAccelCheck.IsChecked = pref.ImageGenAccelerationEnabled && hasGenModel && readiness.AccelerationReady;
            // The hint is chosen in order: a missing model binding first, then acceleration ready,
            // then acceleration pack not downloaded.
            ImageAccelHint.Text = !hasGenModel
                ? "请先在模型管理绑定图片输出模型，再启用加速。"
                : readiness.AccelerationReady
                    ? "加速包已就绪，勾选后下次生成使用 4 步。"
                    : "请先在下方下载 Lightning 加速包，再启用。";

            ApplyPackButtons(readiness.RuntimeReady, RuntimeDownloadButton, RuntimeUninstallButton);
            ApplyPackButtons(readiness.AccelerationReady, AccelDownloadButton, AccelUninstallButton);
            // While a download or uninstall shows its progress bar, that operation owns the pack's
            // status text, so this refresh leaves it alone.
            if (RuntimePackProgress.Visibility != Visibility.Visible)
                RuntimePackStatusText.Text = readiness.RuntimeReady ? "已下载" : "未下载";
            if (AccelPackProgress.Visibility != Visibility.Visible)
                AccelPackStatusText.Text = readiness.AccelerationReady ? "已下载" : "未下载";

            // Applies the saved ratio to the combo, falling back as SelectAspect describes.
            SelectAspect(pref.DefaultImageGenAspectRatio);
            // A non-blank banner from the readiness report replaces the generic loaded message.
            ImageGenStatusText.Text = string.IsNullOrWhiteSpace(readiness.Banner) ? "图片生成设置已加载。" : readiness.Banner!;
        }
        catch (Exception ex)
        {
            ImageGenStatusText.Text = "加载失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Selects the combo item whose text equals the ratio, ignoring case; the ratio is trimmed and
    /// a blank one means 1:1. If nothing matches, for example "21:9" with no such item, the first
    /// item is selected. An empty combo keeps no selection.
    /// </summary>
    private void SelectAspect(string? ratio)
    {
        var target = string.IsNullOrWhiteSpace(ratio) ? "1:1" : ratio!.Trim();
        // Every item must be a ComboBoxItem, because the foreach casts each one.
        foreach (ComboBoxItem item in ImageAspectCombo.Items)
        {
            if (string.Equals(item.Content?.ToString(), target, StringComparison.OrdinalIgnoreCase))
            {
                ImageAspectCombo.SelectedItem = item;
                return;
            }
        }

        if (ImageAspectCombo.Items.Count > 0)
            ImageAspectCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Loads the current preferences, changes only the two image fields and saves the whole object
    /// back, so every other preference keeps its loaded value.
    /// </summary>
    private async void SaveImageGenSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Application.Current is not App app)
                return;

            // GetRequiredService throws when the preferences service is not registered. That
            // exception reaches the catch and shows as a save failure.
            var prefs = app.Services.GetRequiredService<IUserPreferencesService>();
            var pref = await prefs.GetUserPreferencesAsync().ConfigureAwait(true);
            pref.ImageGenAccelerationEnabled = ImageAccelCheck.IsChecked == true;
            // The stored ratio is the selected item's text. With no selection, 1:1 is stored.
            pref.DefaultImageGenAspectRatio = (ImageAspectCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1:1";
            await prefs.SaveUserPreferencesAsync(pref).ConfigureAwait(true);
            ImageGenStatusText.Text = "已保存。";
        }
        catch (Exception ex)
        {
            ImageGenStatusText.Text = "保存失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Shows exactly one of the two pack buttons and enables only the visible one. For example,
    /// installed=true hides and disables download, and shows and enables uninstall.
    /// </summary>
    private static void ApplyPackButtons(bool installed, Button download, Button uninstall)
    {
        download.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
        uninstall.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        download.IsEnabled = !installed;
        uninstall.IsEnabled = installed;
    }

    /// <summary>
    /// Both packs share one download routine. The catalog id chooses the package, and the controls
    /// passed in are the ones that show its progress.
    /// </summary>
    private async void RuntimeDownload_Click(object sender, RoutedEventArgs e) =>
        await DownloadImageGenPackAsync("runtime.image-gen", RuntimeDownloadButton, RuntimeUninstallButton, RuntimePackProgress, RuntimePackStatusText);

    private async void AccelDownload_Click(object sender, RoutedEventArgs e) =>
        await DownloadImageGenPackAsync("image.qwen-image-lightning-lora", AccelDownloadButton, AccelUninstallButton, AccelPackProgress, AccelPackStatusText);

    /// <summary>
    /// Uninstall takes only the id and texts; the matching row's controls are picked inside from
    /// the id.
    /// </summary>
    private async void RuntimeUninstall_Click(object sender, RoutedEventArgs e) =>
        await UninstallImageGenPackAsync("runtime.image-gen", "生图引擎（Comfy 运行时）", "卸载后将无法生成或编辑图片，可稍后重新下载。");

    private async void AccelUninstall_Click(object sender, RoutedEventArgs e) =>
        await UninstallImageGenPackAsync("image.qwen-image-lightning-lora", "Lightning 加速包", "卸载后将无法使用 4 步加速，可稍后重新下载。");

    /// <summary>
    /// Downloads one pack through the image service and reports progress in the given bar and
    /// status text. The bar starts indeterminate and switches to a 0–100 value once a report
    /// carries a percent. The finally block hides the bar and refreshes the pane, which sets both
    /// pack buttons from the actual readiness.
    /// </summary>
    private async Task DownloadImageGenPackAsync(string catalogId, Button download, Button uninstall, ProgressBar bar, TextBlock status)
    {
        download.IsEnabled = false;
        // Hiding uninstall keeps it from being clicked mid-download; the refresh in finally shows
        // it again when the pack is installed.
        uninstall.Visibility = Visibility.Collapsed;
        bar.Visibility = Visibility.Visible;
        bar.IsIndeterminate = true;
        bar.Value = 0;
        status.Text = "正在准备下载…";
        try
        {
            // Without App the method goes straight to the finally block, which still hides the bar
            // and refreshes the pane.
            if (Application.Current is not App app)
                return;

            var img = app.Services.GetRequiredService<IImageGenerationService>();
            // A Progress<T> created on the UI thread posts each report back to that thread, so the
            // callback may write to the bar and text directly.
            var progress = new Progress<Sydario.AssetDistribution.Models.AcquireProgress>(p =>
            {
                if (p.Percent is double pct)
                {
                    bar.IsIndeterminate = false;
                    // Clamped to the bar's range: a report of 104.5 shows 100 and -3 shows 0.
                    bar.Value = Math.Max(0, Math.Min(100, pct));
                }
                else
                {
                    // A report without a percent turns the bar back to indeterminate rather than
                    // freezing the last value.
                    bar.IsIndeterminate = true;
                }

                // The status text always shows the formatted report, whether or not it had a
                // percent.
                status.Text = Sydario.App.Utils.CdnAcquireProgressFormatter.FormatUi(p);
            });
            // GetRequiredService above throws when the image service is missing; like a failed
            // download, that is shown through the catch.
            await img.EnsurePackageAsync(catalogId, progress).ConfigureAwait(true);
            status.Text = "已下载";
            ImageGenStatusText.Text = "资源已就绪。";
            await RefreshImageGenPageAsync();
        }
        catch (Exception ex)
        {
            status.Text = "下载失败：" + ex.Message;
            ImageGenStatusText.Text = "下载失败：" + ex.Message;
        }
        finally
        {
            // The bar is hidden before the refresh. RefreshImageGenPageAsync writes pack status
            // text only while the bar is not visible, so it can now restore that text.
            bar.Visibility = Visibility.Collapsed;
            bar.IsIndeterminate = false;
            await RefreshImageGenPageAsync();
        }
    }

    /// <summary>
    /// Asks for confirmation with No as the default, then removes the pack. The row's controls are
    /// chosen by whether the id contains "runtime", ignoring case. "runtime.image-gen" selects the
    /// runtime row; "image.qwen-image-lightning-lora" selects the acceleration row.
    /// </summary>
    private async Task UninstallImageGenPackAsync(string catalogId, string title, string detail)
    {
        // Any answer other than Yes, including closing the box, returns before any control
        // changes.
        if (MessageBox.Show(this, $"确定卸载「{title}」？\n{detail}", "确认卸载", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var isRuntime = catalogId.Contains("runtime", StringComparison.OrdinalIgnoreCase);
        var bar = isRuntime ? RuntimePackProgress : AccelPackProgress;
        var status = isRuntime ? RuntimePackStatusText : AccelPackStatusText;
        var download = isRuntime ? RuntimeDownloadButton : AccelDownloadButton;
        var uninstall = isRuntime ? RuntimeUninstallButton : AccelUninstallButton;

        // Both buttons are disabled for the duration. The finally refresh re-applies their
        // visibility and enabled state from readiness.
        uninstall.IsEnabled = false;
        download.IsEnabled = false;
        bar.Visibility = Visibility.Visible;
        bar.IsIndeterminate = true;
        status.Text = "正在卸载（后台处理大文件，界面可继续操作）…";
        ImageGenStatusText.Text = $"正在卸载「{title}」…";
        try
        {
            if (Application.Current is not App app)
                return;

            var img = app.Services.GetRequiredService<IImageGenerationService>();
            // Awaited with a UI-thread continuation. The texts below are set only when the removal
            // completes without throwing.
            await img.RemovePackageAsync(catalogId).ConfigureAwait(true);
            status.Text = "未下载";
            ImageGenStatusText.Text = $"已卸载「{title}」。";
            await RefreshImageGenPageAsync();
        }
        catch (Exception ex)
        {
            status.Text = "卸载失败：" + ex.Message;
            ImageGenStatusText.Text = "卸载失败：" + ex.Message;
        }
        finally
        {
            // As with download, the bar is hidden first so the refresh may rewrite the pack status
            // from real readiness.
            bar.Visibility = Visibility.Collapsed;
            bar.IsIndeterminate = false;
            await RefreshImageGenPageAsync();
        }
    }

    /// <summary>
    /// Passes the label's current text as the dialog's starting value. The shared routine treats an
    /// unchanged result as no edit.
    /// </summary>
    private async void EditAgentName_Click(object sender, RoutedEventArgs e)
    {
        await EditIdentityFieldAsync(
            isAgentName: true,
            title: "编辑助手昵称",
            fieldLabel: "助手昵称",
            currentDisplay: AgentNameValueTextBlock.Text);
    }

    private async void EditUserAddress_Click(object sender, RoutedEventArgs e)
    {
        await EditIdentityFieldAsync(
            isAgentName: false,
            title: "编辑对你的称呼",
            fieldLabel: "对你的称呼",
            currentDisplay: UserAddressValueTextBlock.Text);
    }

    /// <summary>
    /// Edits one identity field. It loads up to five history entries, shows the edit dialog, and
    /// saves only a non-blank result that differs from the current display by ordinal comparison.
    /// For example, "Evo" to "evo" is saved because the comparison is case-sensitive, while an
    /// unchanged or blank result returns without touching the status.
    /// </summary>
    private async Task EditIdentityFieldAsync(
        bool isAgentName,
        string title,
        string fieldLabel,
        string currentDisplay)
    {
        try
        {
            // Error boxes here have no owner window, unlike the uninstall confirmation.
            if (Application.Current is not App app)
            {
                MessageBox.Show("应用服务未就绪。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var identity = app.Services.GetService<Sydario.IntelligentRouting.Profile.IAgentIdentityService>();
            if (identity is null)
            {
                MessageBox.Show("身份服务未配置。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var userId = app.Services.GetService<Sydario.App.Services.ILocalUserIdentityService>()?.UserId ?? "default_user";
            // History length is fixed at five for both fields; the flag decides which history is
            // loaded.
            var history = isAgentName
                ? await identity.GetAgentNameHistoryAsync(userId, 5).ConfigureAwait(true)
                : await identity.GetUserAddressHistoryAsync(userId, 5).ConfigureAwait(true);
            var next = RoleNameEditDialog.Show(this, title, fieldLabel, currentDisplay, history);
            // A null or blank dialog result counts as no change, as does returning the same text.
            if (string.IsNullOrWhiteSpace(next) || string.Equals(next, currentDisplay, StringComparison.Ordinal))
                return;

            if (isAgentName)
                await identity.SetAgentNameAsync(userId, next).ConfigureAwait(true);
            else
                await identity.SetUserAddressAsync(userId, next).ConfigureAwait(true);

            // The role pane is re-read from the service and then the host refreshes its own
            // labels. The status is written after this because RefreshRolePageAsync clears it on
            // success.
            await RefreshRolePageAsync();
            _host.RefreshIdentityDisplayLabels();
            RoleConfigStatusTextBlock.Text = isAgentName
                ? $"已更新助手昵称为「{next}」。"
                : $"已更新对你的称呼为「{next}」。";
            RoleConfigStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
        }
        catch (Exception ex)
        {
            // Save failures show both a message box and a status line in the error color.
            MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            RoleConfigStatusTextBlock.Text = "保存失败：" + ex.Message;
            RoleConfigStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        }
    }

    /// <summary>
    /// Each danger handler confirms twice and then gives one reset-service call to
    /// RunDangerousOpAsync, along with its progress text, success text and label.
    /// </summary>
    private async void ClearUserData_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDangerTwice(
                "确认清除用户数据？",
                "即将清除本机用户数据：\n\n· 历史对话与会话\n· 本地记忆及其向量索引\n· 路由训练、反馈、成长数据与个人训练产物（含 Ollama 上的 Sydario-intelligent-router 等）\n· 用户偏好与设备身份\n\n不会删除官方/基座大模型（如 qwen*），也不会重置 WSL 运行环境。\n\n此操作不可恢复。是否继续？",
                "继续",
                "此操作无法撤销",
                "最后确认：记忆、对话、偏好与成长数据将被永久删除，应用随后重启到启动页。\n\n确定要清除用户数据吗？",
                "确认清除"))
        {
            return;
        }

        // The lambda defers the call until RunDangerousOpAsync has resolved the reset service.
        await RunDangerousOpAsync(
            "正在清除用户数据…",
            reset => reset.ResetAsync(),
            "已清除用户数据。\n\n应用将重启并返回启动页。",
            "清除用户数据");
    }

    private async void ClearAiModels_Click(object sender, RoutedEventArgs e)
    {
        // Same two-step confirmation as the other danger handlers, for removing downloaded model
        // weights.
        if (!ConfirmDangerTwice(
                "确认清除所有 AI 模型？",
                "即将删除本机已下载的大语言模型权重（Ollama）。\n\n不会清除对话、记忆或用户偏好。\n\n此操作不可恢复，需重新下载模型。是否继续？",
                "继续",
                "此操作无法撤销",
                "最后确认：所有已下载的大模型将被永久删除。\n\n确定要清除吗？",
                "确认清除模型"))
        {
            return;
        }

        await RunDangerousOpAsync(
            "正在清除 AI 模型…",
            reset => reset.ClearAllAiModelsAsync(),
            "已清除所有 AI 模型。\n\n应用将重启并返回启动页。",
            "清除 AI 模型");
    }

    private async void ResetRuntime_Click(object sender, RoutedEventArgs e)
    {
        // Same two-step confirmation, for stopping and recreating the runtime containers.
        if (!ConfirmDangerTwice(
                "确认重置运行环境？",
                "即将停止并删除 Sydario 相关容器（PostgreSQL / Milvus / Ollama 等），并校验 WSL。\n\n下次启动会重新创建服务。通常不删除模型文件与业务库表；若数据卷异常丢失需自行恢复。\n\n是否继续？",
                "继续",
                "此操作无法撤销",
                "最后确认：运行环境将被重置，应用随后重启到启动页并重新初始化服务。\n\n确定要重置吗？",
                "确认重置"))
        {
            return;
        }

        await RunDangerousOpAsync(
            "正在重置运行环境…",
            reset => reset.ResetRuntimeEnvironmentAsync(),
            "运行环境已重置。\n\n应用将重启并返回启动页。",
            "重置运行环境");
    }

    private async void RestoreFactory_Click(object sender, RoutedEventArgs e)
    {
        // The strongest wording of the four, since this one combines data, models and runtime
        // reset.
        if (!ConfirmDangerTwice(
                "确认恢复至出厂状态？",
                "这将一次性执行：\n\n1. 清除所有用户数据\n2. 清除所有已下载的 AI 模型\n3. 重置 WSL / 容器运行环境\n\n相当于本机回到全新安装后的状态。此操作不可恢复。是否继续？",
                "继续",
                "最终警告：无法撤销",
                "最后确认：用户数据、模型与运行环境将被全部清除/重置，应用随后重启。\n\n确定要恢复出厂状态吗？",
                "确认出厂恢复"))
        {
            return;
        }

        await RunDangerousOpAsync(
            "正在恢复出厂状态…",
            reset => reset.RestoreFactoryStateAsync(),
            "已恢复至出厂状态。\n\n应用将重启并返回启动页。",
            "出厂恢复");
    }

    /// <summary>
    /// Shows two dialogs in sequence. The second, with danger emphasis, appears only after the
    /// first is confirmed. The method returns true only when both are confirmed; cancelling either
    /// returns false.
    /// </summary>
    private bool ConfirmDangerTwice(string firstTitle, string firstMessage, string firstConfirm, string secondTitle, string secondMessage, string secondConfirm)
    {
        if (!ConfirmDangerDialog.Show(this, firstTitle, firstMessage, firstConfirm, "取消", emphasizeDanger: false))
        {
            return false;
        }

        return ConfirmDangerDialog.Show(this, secondTitle, secondMessage, secondConfirm, "取消", emphasizeDanger: true);
    }

    /// <summary>
    /// Runs one destructive reset. While it runs, _dangerBusy disables every danger button, and the
    /// finally block always clears it and re-applies gating. A result with Succeeded false shows
    /// the error and any failed steps and does not restart. A successful result lists failed steps
    /// as warnings, shows the success box and then asks the host to restart to the startup page.
    /// </summary>
    private async Task RunDangerousOpAsync(
        string progressText,
        Func<ILocalUserDataResetService, Task<LocalUserDataResetResult>> action,
        string successMessage,
        string opLabel)
    {
        // Set before gating is re-applied, so the buttons are disabled before the service is even
        // resolved.
        _dangerBusy = true;
        ApplyServiceDependentUi();
        DangerZoneStatusTextBlock.Text = progressText;
        DangerZoneStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102));

        try
        {
            // Early returns still pass through the finally block, so the buttons are re-enabled.
            if (Application.Current is not App app)
            {
                MessageBox.Show("应用服务未就绪。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var reset = app.Services.GetService<ILocalUserDataResetService>();
            if (reset is null)
            {
                MessageBox.Show(opLabel + "服务未配置。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var result = await action(reset).ConfigureAwait(true);
            if (!result.Succeeded)
            {
                // Example: ErrorMessage null and failed steps "a" and "b" give the unknown-error
                // fallback, a blank line, then a and b on separate lines.
                var msg = result.ErrorMessage ?? "未知错误";
                if (result.FailedSteps.Count > 0)
                {
                    msg += "\n\n" + string.Join("\n", result.FailedSteps);
                }

                MessageBox.Show(msg, opLabel + "失败", MessageBoxButton.OK, MessageBoxImage.Error);
                // On failure the app is not restarted and the danger status stays in the error
                // color.
                DangerZoneStatusTextBlock.Text = opLabel + "失败，未重启应用。";
                DangerZoneStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
                return;
            }

            // Success with failed steps still restarts; the steps are listed as warnings in the
            // success box.
            if (result.FailedSteps.Count > 0)
            {
                successMessage += "\n\n部分步骤有警告：\n" + string.Join("\n", result.FailedSteps);
            }

            MessageBox.Show(successMessage, "完成", MessageBoxButton.OK, MessageBoxImage.Information);
            // The restart is requested only after the user dismisses the success box.
            _host.RestartToStartupAfterDataReset();
        }
        catch (Exception ex)
        {
            MessageBox.Show(opLabel + "时出错：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            DangerZoneStatusTextBlock.Text = opLabel + "失败，未重启应用。";
            DangerZoneStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        }
        finally
        {
            // Cleared on every outcome, including early returns and exceptions.
            _dangerBusy = false;
            ApplyServiceDependentUi();
        }
    }

    /// <summary>
    /// Runs the model-preference and training-report refreshes in parallel and waits at most 12
    /// seconds. On timeout, any block still showing its loading text gets a slow-load message and
    /// the method returns. The work keeps running and overwrites the text when it finishes. The
    /// busy flag is released either way, so a new refresh may start while old work runs;
    /// RefreshTrainingReportAsync's own flag then keeps the report from loading twice.
    /// </summary>
    private async Task RefreshModelsPageAsync()
    {
        // Re-entrancy guard: Activated can fire repeatedly while a refresh is still running.
        if (Interlocked.CompareExchange(ref _modelsPageRefreshBusy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // Loading texts are set before the work starts. The timeout branch finds unfinished
            // parts by checking whether the text still begins with the loading prefix.
            ModelPreferencesTextBlock.Text = "正在加载模型选择信息...";
            TrainingReportTextBlock.Text = "正在加载训练数据报告...";

            // Both refreshes start at once on the UI thread and run until their first await; each
            // catches its own exceptions.
            var work = Task.WhenAll(
                RefreshModelPreferencesAsync(),
                RefreshTrainingReportAsync());

            // Example: work that finishes in 3 s returns work; work that takes 20 s lets the
            // 12-second delay task complete first.
            var completed = await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(12)));
            if (completed != work)
            {
                if (ModelPreferencesTextBlock.Text.StartsWith("正在加载", StringComparison.Ordinal))
                {
                    ModelPreferencesTextBlock.Text =
                        "加载模型选择信息较慢（Ollama 可能正忙于 create，稍后会自动更新或请重试）。";
                }

                if (TrainingReportTextBlock.Text.StartsWith("正在加载", StringComparison.Ordinal))
                {
                    TrainingReportTextBlock.Text =
                        "加载训练报告较慢（大批导入后请稍候；后台仍在刷新）。";
                }

                // The continuation reads a faulted task's exception so that it counts as observed.
                // TaskScheduler.Default keeps the continuation off the UI thread; it touches no
                // controls.
                _ = work.ContinueWith(
                    t =>
                    {
                        if (t.IsFaulted)
                        {
                            _ = t.Exception;
                        }
                    },
                    TaskScheduler.Default);
                return;
            }

            // Awaiting the finished work rethrows if either refresh faulted.
            await work;
        }
        finally
        {
            // Released even when the wait timed out or threw.
            Interlocked.Exchange(ref _modelsPageRefreshBusy, 0);
        }
    }

    /// <summary>
    /// Lists the bound router and deep-reasoning models, each checked against the local Ollama
    /// service. The two image models are shown as configured, and the code-generation entry is a
    /// fixed line. When the required-models gate reports not ready, its summary is inserted as the
    /// first line.
    /// </summary>
    private async Task RefreshModelPreferencesAsync()
    {
        try
        {
            // Before readiness nothing is read, so the models service and gate are never called.
            if (!AreBaseServicesReady())
            {
                ModelPreferencesTextBlock.Text = "基础服务未就绪，暂无法加载模型选择信息。";
                return;
            }

            if (Application.Current is not App app)
            {
                ModelPreferencesTextBlock.Text = "模型选择信息不可用";
                return;
            }

            var userPreferencesService = app.Services.GetService<IUserPreferencesService>();
            if (userPreferencesService is null)
            {
                ModelPreferencesTextBlock.Text = "模型选择服务未配置";
                return;
            }

            var preferences = await userPreferencesService.GetUserPreferencesAsync().ConfigureAwait(true);
            var ollama = app.Services.GetService<WslContainerd.Ollama.IOllamaService>();
            // The two bound models are checked one after the other, so slow local checks add up
            // within the 12-second budget of RefreshModelsPageAsync.
            var router = await FormatBoundModelStatusAsync(preferences.DefaultRouterModelId, ollama).ConfigureAwait(true);
            var reasoning = await FormatBoundModelStatusAsync(preferences.DefaultDeepReasoningModelId, ollama).ConfigureAwait(true);

            var lines = new List<string>
            {
                $"智能路由模型（必需）：{router}",
                $"深度思考模型（必需）：{reasoning}",
                $"图片输出模型：{(string.IsNullOrWhiteSpace(preferences.DefaultImageGenerationModelId) ? "未配置" : preferences.DefaultImageGenerationModelId)}",
                $"图片编辑模型：{(string.IsNullOrWhiteSpace(preferences.DefaultImageEditModelId) ? "未配置" : preferences.DefaultImageEditModelId)}",
                "代码生成模型：新功能敬请期待（业务未接入）",
            };

            // The gate is optional; without it, no warning line is shown even if required models
            // are missing.
            var gate = app.Services.GetService<IRequiredModelsGate>();
            if (gate is not null)
            {
                var status = await gate.EvaluateAsync().ConfigureAwait(true);
                if (!status.IsReady)
                {
                    // Insert at index 0 puts the warning above the model lines.
                    lines.Insert(0, "⚠ " + status.SummaryMessage + "。请点击上方按钮完成配置。");
                }
            }

            ModelPreferencesTextBlock.Text = string.Join("\n", lines);
        }
        catch (Exception ex)
        {
            ModelPreferencesTextBlock.Text = "加载模型选择信息失败：" + ex.Message;
        }
    }

    /// <summary>页面展示用：本机 Ollama 若未下载该标签，避免误报「可用」。</summary>
    private static async Task<string> FormatBoundModelStatusAsync(string? configuredId, WslContainerd.Ollama.IOllamaService? ollama)
    {
        // Resolves display text for one bound model. Order: a blank id means not configured; a
        // model downloaded in Ollama shows the id; one found as a personal training artifact shows
        // the id tagged as a personal router. Otherwise, with no Ollama service the id is tagged
        // as unverifiable, and with Ollama a not-available message is returned. The normalized id,
        // not the raw preference, is used for all lookups and display.
        var id = RequiredModelsGate.NormalizeId(configuredId);
        if (string.IsNullOrEmpty(id))
            return "未配置";

        if (ollama is not null)
        {
            try
            {
                // A lookup exception is swallowed and the method falls through to the artifact
                // check.
                if (await ollama.IsModelDownloadedAsync(id).ConfigureAwait(true))
                    return id;
            }
            catch
            {
                // ignore
            }
        }

        // 训练完成后的模型可能尚未出现在 IsModelDownloaded / pull 元数据中，但 Ollama 已注册
        try
        {
            // The artifact store is optional; when it is missing or throws, the method moves on to
            // the final fallbacks.
            if (Application.Current is App artifactApp)
            {
                var artifactStore = artifactApp.Services.GetService<Sydario.ModelTraining.Personal.IPersonalArtifactStore>();
                var artifact = artifactStore is null
                    ? null
                    : await artifactStore.FindByOllamaModelNameAsync(id).ConfigureAwait(true);
                if (artifact is not null)
                {
                    return $"{id}（个人路由）";
                }
            }
        }
        catch
        {
            // ignore
        }

        // With no Ollama service nothing could confirm or deny the model, so the id is shown with
        // a caveat instead of being reported missing.
        if (ollama is null)
            return $"{id}（无法校验本机是否可用）";

        return "未配置（偏好中的模型本地不可用）";
    }

    /// <summary>
    /// Public entry point for refreshing only the model summary. It bypasses both the models-page
    /// busy flag and the 12-second timeout.
    /// </summary>
    public Task RefreshModelPreferencesSummaryAsync() => RefreshModelPreferencesAsync();

    /// <summary>
    /// Builds the multi-line training report from several parts: readiness counts and trigger
    /// state, inference quality, background status and last-trigger times, and the active A/B
    /// experiment. Lines go into a StringBuilder that is written once at the end, so partial
    /// results never show; trailing whitespace is trimmed.
    /// </summary>
    private async Task RefreshTrainingReportAsync()
    {
        // Repeated calls while a load is pending return without touching the text.
        if (_isLoadingReport)
        {
            return;
        }

        _isLoadingReport = true;

        try
        {
            if (!AreBaseServicesReady())
            {
                TrainingReportTextBlock.Text = "基础服务未就绪，暂无法加载训练数据报告。";
                return;
            }

            if (Application.Current is not App app)
            {
                TrainingReportTextBlock.Text = "训练报告: 服务未就绪";
                return;
            }

            var userId = app.Services.GetService<ILocalUserIdentityService>()?.UserId ?? "default_user";
            var trigger = app.Services.GetService<Sydario.ModelTraining.Services.AutoTrainingTriggerService>();
            var sb = new StringBuilder();

            if (trigger is null)
            {
                // Without the trigger service the report stops here; inference and A/B parts are
                // not loaded.
                TrainingReportTextBlock.Text = "状态: 未配置\n数据报告: 未配置";
                return;
            }

            // light: false asks for the full readiness evaluation rather than a light one.
            var status = await trigger.GetTrainingReadinessAsync(userId, light: false).ConfigureAwait(true);
            sb.AppendLine($"训练进度: 👍 {status.CorrectFeedbackCount} / {status.RequiredSamples}  ·  可训练样本≈{status.UsableSampleCount}  ·  总计 {status.TotalFeedbackCount}（👎 {status.IncorrectFeedbackCount}）");
            // Example: 3 remaining days adds a cooldown suffix; 0 or fewer adds nothing.
            var cooldownHint = status.CooldownRemainingDays > 0 ? $" · 冷却剩余 {status.CooldownRemainingDays} 天" : string.Empty;
            // CanTrigger only picks the leading mark; the reason text is shown either way.
            sb.AppendLine(status.CanTrigger ? $"✅ {status.Reason}{cooldownHint}" : $"⏳ {status.Reason}{cooldownHint}");
            sb.AppendLine($"数据报告: 轻量摘要（👍 {status.CorrectFeedbackCount} / 总计 {status.TotalFeedbackCount}）；完整质量报告请打开「训练管理」。");

            var metrics = app.Services.GetService<Sydario.ModelTraining.Services.RoutingInferenceMetricsService>();
            if (metrics is null)
            {
                sb.AppendLine("推理质量: 未配置");
            }
            else
            {
                var inference = await metrics.GetQualitySummaryAsync(userId).ConfigureAwait(true);
                sb.AppendLine($"推理质量: 共 {inference.InferenceCount} 次 · 训练模型 {inference.TrainedModelInferenceCount} · Ollama {inference.OllamaInferenceCount}");
                // The P0 format shows the 0–1 rate as a whole-number percent, so 0.834 appears as
                // 83 percent.
                sb.AppendLine($"反馈对齐 {inference.AgreementRate:P0}（关联 {inference.LinkedFeedbackCount}，👎关联 {inference.NegativeFeedbackLinked}）");
                sb.AppendLine(inference.SummaryLine);
            }

            sb.AppendLine(status.BackgroundStatusLine ?? "后台巡检: 未配置");
            if (status.LastFeedbackTriggerAt.HasValue)
            {
                // Stored times are converted to local time and shown to the minute.
                sb.AppendLine($"反馈触发: {status.LastFeedbackTriggerAt.Value.ToLocalTime():yyyy-MM-dd HH:mm}");
            }

            if (status.LastManualTriggerAt.HasValue)
            {
                sb.AppendLine($"手动触发: {status.LastManualTriggerAt.Value.ToLocalTime():yyyy-MM-dd HH:mm}");
            }

            // The A/B part uses Append because it is always the last line.
            var abManager = app.Services.GetService<Sydario.IntelligentRouting.AB.AbTestManager>();
            if (abManager is null)
            {
                sb.Append("A/B 实验: 未配置");
            }
            else
            {
                var experiment = await abManager.GetActiveRoutingExperimentAsync().ConfigureAwait(true);
                if (experiment is null)
                {
                    sb.Append("A/B 实验: 当前无运行中实验");
                }
                else
                {
                    var stats = await abManager.GetExperimentStatsAsync(experiment.Id).ConfigureAwait(true);
                    // Sample counts and a leader are shown only when stats for both variants
                    // exist; otherwise the experiment's two model names are shown. A null winner
                    // shows a dash.
                    if (stats?.VariantA is not null && stats.VariantB is not null)
                    {
                        var winner = abManager.DecideWinner(stats) ?? "—";
                        sb.Append(
                            $"A/B「{experiment.Name}」A:{stats.VariantA.TotalSamples} B:{stats.VariantB.TotalSamples} · 领先: {winner}");
                    }
                    else
                    {
                        sb.Append($"A/B「{experiment.Name}」运行中 · A={experiment.ModelA} · B={experiment.ModelB}");
                    }
                }
            }

            TrainingReportTextBlock.Text = sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            TrainingReportTextBlock.Text = "训练报告加载失败：" + ex.Message;
        }
        finally
        {
            // Cleared on every path, including early returns and exceptions.
            _isLoadingReport = false;
        }
    }
    /// <summary>
    /// Fills the local-storage pane from the path service. It shows the current root, resets the
    /// new-root box to it, clears the migration status, updates the model-migration checkbox and
    /// lists legacy folders that still hold files. Without App nothing changes; without the path
    /// service only the current-root text is set.
    /// </summary>
    private void RefreshLocalStoragePane()
    {
        if (Application.Current is not App app)
            return;
        var paths = app.Services.GetService<ISydarioDataPaths>();
        if (paths is null)
        {
            LocalStorageCurrentRootText.Text = "（路径服务未注册）";
            return;
        }

        LocalStorageCurrentRootText.Text = paths.DataRoot;
        LocalStorageNewRootBox.Text = paths.DataRoot;
        LocalStorageMigrateStatusText.Text = string.Empty;
        // Fire-and-forget: the checkbox and model-path hint update after the model service
        // answers, while the rest of the pane fills synchronously.
        _ = RefreshModelMigrateCheckboxAsync(paths);

        var hints = DetectLegacyDataHints();
        if (hints.Count > 0)
        {
            LocalStorageLegacyHintText.Visibility = Visibility.Visible;
            LocalStorageLegacyHintText.Text = "检测到旧位置仍有数据，可迁移到当前/新数据根：\n· " + string.Join("\n· ", hints);
        }
        else
        {
            LocalStorageLegacyHintText.Visibility = Visibility.Collapsed;
            LocalStorageLegacyHintText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Decides whether models can move with the data root. The model directory comes from the model
    /// service, falling back to the path service's models directory when that service is missing,
    /// throws or returns blank. If it lies under the data root, the checkbox is enabled but
    /// unchecked. Otherwise it is disabled, because a separate model directory is not moved by
    /// data-root migration.
    /// </summary>
    private async Task RefreshModelMigrateCheckboxAsync(ISydarioDataPaths paths)
    {
        if (Application.Current is not App app)
            return;

        string? modelsPath = null;
        try
        {
            var mm = app.Services.GetService<IModelManagementService>();
            if (mm is not null) modelsPath = await mm.GetDefaultStoragePathAsync().ConfigureAwait(true);
        }
        catch
        {
            modelsPath = paths.ModelsDir;
        }

        if (string.IsNullOrWhiteSpace(modelsPath))
            modelsPath = paths.ModelsDir;
        // Compared with the current data root, the one a migration would copy from.
        var under = SydarioDataRootProbe.IsPathUnderRoot(modelsPath, paths.DataRoot);
        LocalStorageModelPathHintText.Text = "当前模型目录：" + modelsPath;

        if (under)
        {
            LocalStorageMigrateModelsCheck.IsEnabled = true;
            LocalStorageMigrateModelsCheck.IsChecked = false;
            LocalStorageMigrateModelsHintText.Text =
                "模型目录位于数据根内。默认不迁移（偏好仍指向旧路径下的 models）；勾选后才会复制到新数据根并更新偏好。";
            return;
        }

        LocalStorageMigrateModelsCheck.IsEnabled = false;
        LocalStorageMigrateModelsCheck.IsChecked = false;
        LocalStorageMigrateModelsHintText.Text =
            "模型目录独立于数据根（模型管理中自选），数据根迁移不会改写该路径，也不会搬迁模型文件。";
    }

    /// <summary>
    /// Lists legacy folders under LocalApplicationData and ApplicationData as "label: path" lines,
    /// one for each folder that exists and has at least one entry. Missing, empty or unreadable
    /// folders are skipped.
    /// </summary>
    private static List<string> DetectLegacyDataHints()
    {
        var hints = new List<string>();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Static local function; it reports through the list passed in and swallows access errors
        // per folder.
        static void Add(string label, string path, List<string> list)
        {
            try
            {
                // Any() stops at the first entry, so a large folder is never fully enumerated.
                if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
                    list.Add($"{label}: {path}");
            }
            catch
            {
                // ignore
            }
        }

        Add("WSL/DevWSL", Path.Combine(local, "Sydario", "DevWSL"), hints);
        Add("WSL", Path.Combine(local, "Sydario", "WSL"), hints);
        Add("知识库", Path.Combine(local, "Sydario", "Knowledge"), hints);
        Add("知识库(Dev)", Path.Combine(local, "Sydario", "DevKnowledge"), hints);
        Add("附件", Path.Combine(local, "Sydario", "attached"), hints);
        Add("shell-logs", Path.Combine(local, "Sydario", "shell-logs"), hints);
        Add("模型", Path.Combine(roaming, "Sydario", "Models"), hints);
        return hints;
    }

    private void BrowseLocalStorageRoot_Click(object sender, RoutedEventArgs e)
    {
        // Starts at the typed path when one is present; a cancelled dialog leaves the box
        // unchanged.
        var dialog = new OpenFolderDialog
        {
            Title = "选择新的 Sydario 数据根目录",
        };
        if (!string.IsNullOrWhiteSpace(LocalStorageNewRootBox.Text))
        {
            dialog.InitialDirectory = LocalStorageNewRootBox.Text;
        }

        if (dialog.ShowDialog() == true)
        {
            LocalStorageNewRootBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Migrates the data root from the current root to the typed one. It first validates services
    /// and input, works out the model directory and whether models may move, probes the target, and
    /// resolves a conflict or asks for confirmation. It then warns about deleting old models and
    /// runs the migration on a thread-pool task that can be cancelled. On success it applies the
    /// new root, saves the model path if models moved, optionally clears the old root, and offers a
    /// restart.
    /// </summary>
    private async void MigrateLocalStorage_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app)
            return;

        var paths = app.Services.GetService<ISydarioDataPaths>();
        var migration = app.Services.GetService<IDataRootMigrationService>();
        if (paths is null || migration is null)
        {
            MessageBox.Show("路径或迁移服务不可用。", "本地存储", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var oldRoot = paths.DataRoot;
        // A null text counts as empty; surrounding whitespace is trimmed before use.
        var newRoot = (LocalStorageNewRootBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(newRoot))
        {
            MessageBox.Show("请先选择新数据根。", "本地存储", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string modelsCurrentPath;
        try
        {
            var mm = app.Services.GetService<IModelManagementService>();
            // Same source and fallback as RefreshModelMigrateCheckboxAsync, re-read here so the
            // decision uses the value at click time.
            modelsCurrentPath = mm is not null
                ? await mm.GetDefaultStoragePathAsync().ConfigureAwait(true)
                : paths.ModelsDir;
        }
        catch
        {
            modelsCurrentPath = paths.ModelsDir;
        }

        if (string.IsNullOrWhiteSpace(modelsCurrentPath))
            modelsCurrentPath = paths.ModelsDir;
        // Checked against the old root, the one being copied from.
        var modelsUnderRoot = SydarioDataRootProbe.IsPathUnderRoot(modelsCurrentPath, oldRoot);
        // Models move only when all three hold: the checkbox is enabled, it is checked, and the
        // model path is under the old root. For example, a model directory on another drive gives
        // false whatever the checkbox shows.
        var migrateModels = LocalStorageMigrateModelsCheck.IsEnabled
            && LocalStorageMigrateModelsCheck.IsChecked == true
            && modelsUnderRoot;

        var probe = SydarioDataRootProbe.Probe(newRoot);
        // Unknown means a non-empty folder that is not a Sydario data root. It is refused so that
        // unrelated files are never overwritten.
        if (probe.Kind == SydarioDataRootProbe.Kind.Unknown)
        {
            MessageBox.Show(
                "目标目录非空且无法识别为 Sydario 数据根。请选择空目录，或选择已有 Sydario 数据目录。",
                "本地存储",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Runtime volumes at both ends cannot be merged, so the user must either adopt the
        // target's data or cancel.
        var hasExclusiveVolumes = SydarioDataRootProbe.HasExclusiveRuntimeVolumes(oldRoot);
        var targetHasCoreVolumes = probe.HasVhdx || probe.HasPostgres || probe.HasMilvus;

        // Default resolution when there is no conflict between exclusive volumes.
        var resolution = DataRootConflictResolution.OverwriteTarget;
        if (hasExclusiveVolumes && targetHasCoreVolumes)
        {
            var r = MessageBox.Show(
                "目标目录已有合法 Sydario 数据（PostgreSQL / WSL / Milvus 等互斥卷无法安全合并）。\n\n" +
                "选择「是」：使用目标已有数据（只切换数据根指针，并可叠加知识库/附件等附加目录；不覆盖目标库盘）。\n" +
                "选择「否」：取消本次迁移。\n\n" +
                "若要用当前数据覆盖目标，请先清空目标目录或换一个空目录。",
                "数据冲突",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (r != MessageBoxResult.Yes)
                return;

            // Adopting the target's data also turns off model migration, so models are neither
            // copied nor given a new path.
            resolution = DataRootConflictResolution.UseTargetExisting;
            migrateModels = false;
        }
        else
        {
            var confirm = MessageBox.Show(
                $"将把数据从：\n{oldRoot}\n\n" +
                $"复制到：\n{newRoot}\n\n" +
                "迁移前会暂停 PostgreSQL / Milvus / Ollama，并关闭 WSL。\n" +
                (migrateModels
                    ? "已勾选：同时迁移大模型目录并更新偏好。\n"
                    : "未勾选迁移大模型：models 不会复制，偏好路径保持不变。\n") +
                "失败或取消后需要重启应用才能重新使用服务。是否继续？",
                "确认迁移",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;
        }

        // Deleting the old root without moving models that live under it needs extra consent, with
        // No as the default.
        if (LocalStorageDeleteOldCheck.IsChecked == true && !migrateModels && modelsUnderRoot)
        {
            var warn = MessageBox.Show(
                "已勾选删除旧目录，但未迁移大模型目录。旧数据根下的 models 将被删除，可能导致模型丢失。\n\n是否仍要继续？",
                "确认删除旧目录",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (warn != MessageBoxResult.Yes)
                return;
        }

        // Any leftover source is disposed before a new one is created for this run.
        _migrateCts?.Dispose();
        _migrateCts = new CancellationTokenSource();
        MigrateLocalStorageButton.IsEnabled = false;
        CancelMigrateLocalStorageButton.Visibility = Visibility.Visible;
        CancelMigrateLocalStorageButton.IsEnabled = true;
        LocalStorageMigrateStatusText.Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102));
        LocalStorageMigrateStatusText.Text = "正在迁移…";

        // Set from progress reports once the pause phase appears. It is combined later with the
        // result's own flag to decide whether a restart prompt is needed.
        var servicesWerePaused = false;
        var options = new DataRootMigrationOptions
        {
            ConflictResolution = resolution,
            MigrateModelsDirectory = migrateModels,
            ModelsPathIsUnderDataRoot = modelsUnderRoot,
        };
        try
        {
            // Created on the UI thread, so the callback runs there and may set servicesWerePaused
            // and the status text without locking.
            var progress = new Progress<DataRootMigrationProgress>(p =>
            {
                // Exact ordinal match on the phase text; any other phase name leaves the flag
                // unchanged.
                if (string.Equals(p.Phase, "暂停服务", StringComparison.Ordinal))
                    servicesWerePaused = true;

                // Example status: the phase, then "12/340", then " · " and the current file when
                // one is given.
                LocalStorageMigrateStatusText.Text =
                    $"{p.Phase} {p.ProcessedFiles}/{p.TotalFiles}" +
                    (string.IsNullOrEmpty(p.CurrentFile) ? "" : " · " + p.CurrentFile);
            });
            // Task.Run moves the migration to the thread pool. ConfigureAwait(false) inside keeps
            // it off the UI thread, and the outer ConfigureAwait(true) returns here for the UI
            // updates. A token cancelled before the task starts makes the await throw, which the
            // catch handles.
            var result = await Task.Run(async () =>
                    await migration
                        .MigrateDataRootAsync(oldRoot, newRoot, options, progress, _migrateCts.Token)
                        .ConfigureAwait(false),
                _migrateCts.Token).ConfigureAwait(true);

            if (!result.Succeeded)
            {
                LocalStorageMigrateStatusText.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
                LocalStorageMigrateStatusText.Text = result.ErrorMessage ?? "迁移失败";
                // A cancelled result gives the prompt a cancel message; other failures give the
                // error text or a generic failure message.
                var abortReason = result.Cancelled ? "迁移已取消。" : result.ErrorMessage ?? "迁移失败。";
                // A restart is offered only if services were paused, according to either the
                // progress reports or the result.
                OfferRestartAfterMigrationDisruption(abortReason, servicesWerePaused || result.ServicesWerePaused);
                return;
            }

            // The new root is applied only after a successful migration, first to the path service
            // and then passed to the bootstrap.
            paths.ApplyDataRoot(newRoot);
            SydarioPathBootstrap.Apply(paths);

            if (result.ModelsWereMigrated)
            {
                var mm = app.Services.GetService<IModelManagementService>();
                if (mm is not null)
                {
                    // ModelsDir is read after ApplyDataRoot has been called, and the returned flag
                    // reports whether the preference was written.
                    var modelsPathSaved = await mm.SetDefaultStoragePathAsync(paths.ModelsDir).ConfigureAwait(true);
                    // Failing to save the model path still leaves the new data root applied. The
                    // pane is refreshed and a restart is offered as if services were paused.
                    if (!modelsPathSaved)
                    {
                        LocalStorageMigrateStatusText.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
                        LocalStorageMigrateStatusText.Text =
                            "数据根已切换，但模型存储路径未能写入偏好（目标：" + paths.ModelsDir + "）。请在「模型管理」中手动更改路径。";
                        RefreshLocalStoragePane();
                        OfferRestartAfterMigrationDisruption("数据根已切换，但模型存储路径未能写入偏好。", servicesWerePaused: true);
                        return;
                    }
                }
            }

            if (LocalStorageDeleteOldCheck.IsChecked == true)
            {
                // Old models are preserved when they were not migrated and live under the old
                // root; for example, models under the root with the checkbox off give
                // preserveModels true.
                var preserveModels = !result.ModelsWereMigrated && modelsUnderRoot;
                // Deletion runs on the thread pool so the window stays responsive; an exception
                // there goes to the catch below.
                await Task.Run(() => DataRootMigrationService.DeleteDirectoryContents(oldRoot, preserveModels)).ConfigureAwait(true);
                LocalStorageMigrateStatusText.Text =
                    $"迁移成功（{result.FilesCopied} 文件）" +
                    (result.UsedTargetExisting ? "，已挂接目标已有数据" : "") +
                    (result.ModelsWereMigrated ? "，模型目录已更新为 " + paths.ModelsDir : "，模型路径未改动") +
                    (preserveModels ? "；已清理旧目录（保留旧 models）" : "，并清理旧目录") + "。";
            }
            else
            {
                // Without the delete option the old root is left in place, and the message says
                // so.
                LocalStorageMigrateStatusText.Text =
                    $"迁移成功（{result.FilesCopied} 文件）" +
                    (result.UsedTargetExisting ? "，已挂接目标已有数据" : "") +
                    (result.ModelsWereMigrated ? "，模型目录已更新为 " + paths.ModelsDir : "，模型路径未改动") +
                    "。旧目录保留。";
            }

            LocalStorageMigrateStatusText.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
            // Refreshing the pane now shows the new root and resets the new-root box to it.
            RefreshLocalStoragePane();
            // servicesWerePaused is passed as true unconditionally, so a restart is always offered
            // after success.
            OfferRestartAfterMigrationDisruption("迁移成功，新数据根已生效。", servicesWerePaused: true);
        }
        catch (Exception ex)
        {
            LocalStorageMigrateStatusText.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            LocalStorageMigrateStatusText.Text = "迁移异常：" + ex.Message;
            // After an exception a restart is offered only if the pause phase was seen in the
            // progress reports.
            OfferRestartAfterMigrationDisruption("迁移异常：" + ex.Message, servicesWerePaused);
        }
        finally
        {
            // Runs on every outcome: the buttons return to their idle state and the source is
            // disposed and cleared, so SettingsWindow_Closing sees null afterwards.
            MigrateLocalStorageButton.IsEnabled = true;
            CancelMigrateLocalStorageButton.Visibility = Visibility.Collapsed;
            CancelMigrateLocalStorageButton.IsEnabled = true;
            _migrateCts?.Dispose();
            _migrateCts = null;
        }
    }

    /// <summary>
    /// Signals cancellation. The running migration sees it through the token and either returns a
    /// cancelled result or throws; both are handled in MigrateLocalStorage_Click. Any exception
    /// from Cancel, such as on an already disposed source, is ignored.
    /// </summary>
    private void CancelMigrateLocalStorage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _migrateCts?.Cancel();
            // Disabled after one click; the finally block of the migration enables it again.
            CancelMigrateLocalStorageButton.IsEnabled = false;
            LocalStorageMigrateStatusText.Text = "正在取消迁移…";
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Does nothing when services were not paused. Otherwise it asks whether to restart, with Yes
    /// as the default. Yes restarts through SettingsHostActions with this window; No shows a notice
    /// that chat, knowledge and inference may be unavailable until a manual restart.
    /// </summary>
    private void OfferRestartAfterMigrationDisruption(string reason, bool servicesWerePaused)
    {
        if (!servicesWerePaused)
            return;

        var restart = MessageBox.Show(
            this,
            reason + "\n\n迁移过程中已暂停 PostgreSQL / Milvus / Ollama 并关闭 WSL，当前界面上的服务已无法继续使用。\n\n" +
            "点击「是」将重启 Sydario 并回到启动页，重新拉起全部服务。",
            "需要重新启动服务",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.Yes);
        if (restart == MessageBoxResult.Yes)
        {
            SettingsHostActions.RestartToStartupAfterDataReset(this);
            return;
        }

        MessageBox.Show(
            this,
            "已选择稍后重启。在手动重启之前，对话、知识库和模型推理可能不可用。",
            "本地存储",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
