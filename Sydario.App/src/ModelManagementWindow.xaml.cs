/*
 * Backs a WPF window that lists the locally downloaded models, lets the user filter them, and
 * binds models to functional slots stored in user preferences: routing, deep reasoning,
 * speech/image understanding, image output and image edit. The constructor resolves services from
 * the application's service provider. The Loaded handler then initializes the view model and runs
 * LoadInitialData, which fills the shared _searchResults collection, the storage path label and
 * the slot panel. Most actions (delete, import, re-pull, bind, verify) call the data service and
 * then reload the list or call UpdateFunctionalModelsDisplay, so the slot panel and the
 * required-models banner match the saved preferences. A slot counts as available through a chain
 * of fallbacks: Ollama, installed image-model folders, then personal training artifacts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Components.ModelManagement;
using Sydario.App.Configuration;
using Sydario.App.Services;
using Sydario.App.Utils;
using Sydario.App.ImageGen;
using Sydario.App.ViewModels;
using WslContainerd.Ollama;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App
{
    /// <summary>
    /// ModelManagementWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ModelManagementWindow : Window
    {
        #region 字段

        /// <summary>
        /// View model assigned as DataContext in the constructor; its InitializeAsync runs only
        /// from the Loaded handler, never in the constructor.
        /// </summary>
        private readonly IModelManagementViewModel _viewModel;
        /// <summary>
        /// Central data service for this window: downloaded model list, storage path, user
        /// preferences, descriptions, delete, repair and integrity checks all go through it.
        /// </summary>
        private readonly IModelManagementDataService _modelManagementService;
        /// <summary>
        /// Optional gate resolved with GetService, so it is null when not registered;
        /// RefreshRequiredModelsWarningAsync then falls back to a fixed not-ready status.
        /// </summary>
        private readonly IRequiredModelsGate? _requiredModelsGate;
        /// <summary>
        /// Optional Ollama service; when null, the Ollama check in
        /// IsRouterModelDisplayAvailableAsync is skipped and the later fallbacks decide.
        /// </summary>
        private readonly WslContainerd.Ollama.IOllamaService? _ollamaService;
        /// <summary>
        /// Stays null if service resolution throws earlier in the constructor, which is why the
        /// other members call it through the null-conditional operator.
        /// </summary>
        private readonly WslContainerd.Logging.Abstractions.IWslContainerdLogger _logger;
        
        /// <summary>
        /// The single collection bound to ModelSearchResults; LoadRealData and PerformRealSearch
        /// clear and refill this same instance, so the binding set up once in
        /// InitializeDataBindings keeps working, and the verify handlers read from it.
        /// </summary>
        private ObservableCollection<ModelInfo> _searchResults = new();
        /// <summary>
        /// Mirrors the last isLoading value passed to SetLoadingState.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Initial status text, pushed to StatusText by InitializeDataBindings and replaced on
        /// every SetLoadingState call.
        /// </summary>
        private string _statusMessage = "就绪";

        #endregion

        #region 构造函数

        /// <summary>
        /// Resolves services, sets the DataContext and binds the list; data loading is deferred to
        /// the Loaded event so the constructor does no awaited work.
        /// </summary>
        public ModelManagementWindow()
        {
            // Called before the try block so the named XAML controls exist even when service
            // resolution fails, and InitializeDataBindings can reach ModelSearchResults and
            // StatusText.
            InitializeComponent();

            // A resolution failure is shown to the user but does not stop construction; Loaded is
            // still subscribed below, so the Loaded handler then fails on the null view model and
            // reports that in its own message box.
            try
            {
                // 从应用程序服务提供程序获取ViewModel
                var serviceProvider = ((App)Application.Current).Services;
                // GetRequiredService throws when a registration is absent, which sends control to
                // the catch below; the optional dependencies further down use GetService and just
                // yield null.
                _viewModel = serviceProvider.GetRequiredService<IModelManagementViewModel>();
                _modelManagementService = serviceProvider.GetRequiredService<IModelManagementDataService>();
                // GetService returns null instead of throwing, so missing gate or Ollama
                // registrations leave the window usable.
                _requiredModelsGate = serviceProvider.GetService<IRequiredModelsGate>();
                _ollamaService = serviceProvider.GetService<WslContainerd.Ollama.IOllamaService>();
                // Logger is resolved last, so any failure above leaves it null and the catch must
                // report through StartupLogger instead.
                _logger = serviceProvider.GetRequiredService<WslContainerd.Logging.Abstractions.IWslContainerdLogger>();

                // Logged only after the logger is resolved, hence placed after all the service
                // lookups.
                _logger.LogInformation("模型管理窗口构造函数开始执行");

                // 设置DataContext
                DataContext = _viewModel;

                // 初始化数据绑定
                InitializeDataBindings();

                // Reached only when every required service resolved and the bindings were set.
                _logger.LogInformation("模型管理窗口构造函数完成");
            }
            catch (Exception ex)
            {
                // StartupLogger is used here because _logger may not have been assigned when the
                // exception occurred.
                StartupLogger.LogError(ex, "初始化ViewModel失败");
                // The window is still returned to the caller after this message; construction is
                // not aborted.
                MessageBox.Show($"初始化失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // 窗口加载事件
            Loaded += ModelManagementWindow_Loaded;
        }

        /// <summary>
        /// 初始化数据绑定
        /// </summary>
        private void InitializeDataBindings()
        {
            // 设置搜索结果数据源
            ModelSearchResults.ItemsSource = _searchResults;
            
            // 设置状态栏
            StatusText.Text = _statusMessage;
        }

        #endregion

        #region 事件处理

        /// <summary>
        /// 窗口加载完成事件
        /// </summary>
        private async void ModelManagementWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Fires once when the window is first shown; the view model must be initialized before
            // LoadInitialData reads data through the service.
            _logger?.LogInformation("模型管理窗口加载事件触发");
            
            // Any exception from view-model initialization skips LoadInitialData entirely and is
            // shown as a load failure.
            try
            {
                // 初始化ViewModel
                await _viewModel.InitializeAsync();
                
                // 加载初始数据
                await LoadInitialData();
                
                _logger?.LogInformation("模型管理窗口加载完成");
            }
            catch (Exception ex)
            {
                // Also catches the null-reference failure that follows a failed constructor, since
                // _viewModel is then unassigned.
                _logger?.LogError(ex, "模型管理窗口加载失败");
                // Message box appears on the UI thread because this async void handler resumes on
                // the dispatcher context.
                MessageBox.Show($"窗口加载失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 加载初始数据
        /// </summary>
        private async Task LoadInitialData()
        {
            // Wraps LoadRealData with the busy state so the refresh, search and filter controls
            // are disabled while loading.
            try
            {
                // Disables the input controls first so a second search or refresh cannot start
                // while the list is being cleared and refilled.
                SetLoadingState(true, "正在加载模型数据...");

                // LoadRealData catches its own exceptions and shows its own message box, so after
                // a failed load this method still reaches the next line and resets the status to
                // ready.
                await LoadRealData();

                // Re-enables the controls; callers such as RefreshButton_Click overwrite this
                // status text right after.
                SetLoadingState(false, "就绪");
            }
            catch (Exception ex)
            {
                // Reached only if something escapes LoadRealData, for example from SetLoadingState
                // itself.
                SetLoadingState(false, $"加载失败: {ex.Message}");
                MessageBox.Show($"数据加载失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 加载真实数据
        /// </summary>
        private async Task LoadRealData()
        {
            // Fills the list with downloaded models, then the storage path label, then the slot
            // panel, in that order; each service call is bounded by a timeout so a stalled service
            // cannot keep the window empty indefinitely.
            try
            {
                // The list is cleared right after this, so the old rows vanish even if the service
                // call below fails.
                _logger?.LogInformation("开始加载已下载模型数据...");

                // 清空现有结果
                _searchResults.Clear();

                // 直接显示已下载的模型，而不是搜索结果
                _logger?.LogInformation("正在获取已下载的模型...");

                // 先尝试获取已下载的模型，如果超时则显示空列表
                var downloadedModelsTask = _modelManagementService.GetDownloadedModelsAsync();
                // Races the service call against a 15-second delay; whichever finishes first
                // decides the branch.
                var modelsTimeoutTask = Task.Delay(TimeSpan.FromSeconds(15)); // 15秒超时

                // Holds either the service result or an empty list on timeout, so the loop below
                // always has something to enumerate.
                List<ModelInfo> downloadedModels;
                // Task.WhenAny returns the first task to complete, compared by reference; if the
                // delay wins, the service task is not awaited and its later result is not used.
                if (await Task.WhenAny(downloadedModelsTask, modelsTimeoutTask) == modelsTimeoutTask)
                {
                    // Timeout is logged at information level and the list stays empty.
                    _logger?.LogInformation("获取已下载模型超时，使用空列表");
                    // An empty list leaves the ModelSearchResults view with no rows rather than
                    // stale entries.
                    downloadedModels = new List<ModelInfo>();
                }
                else
                {
                    // The task is already complete here; awaiting it returns the list or rethrows
                    // the service's exception into the catch below.
                    downloadedModels = await downloadedModelsTask;
                    // Count logged before the rows are added, matching what the list will show.
                    _logger?.LogInformation("获取到 {Count} 个已下载模型", downloadedModels.Count);
                }

                // Rows are added one by one to the existing ObservableCollection, raising a change
                // notification each time.
                foreach (var model in downloadedModels)
                {
                    // Each ModelInfo object is added as returned by the service, without
                    // filtering.
                    _searchResults.Add(model);
                }

                // 更新标题
                SearchResultsTitle.Text = "已下载模型列表";

                // 获取默认存储路径（也添加超时机制）
                _logger?.LogInformation("正在获取默认存储路径...");
                // Same timeout pattern as the model list, with a shorter 10-second limit.
                var storagePathTask = _modelManagementService.GetDefaultStoragePathAsync();
                // Independent delay task; the earlier 15-second delay has no effect here.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10)); // 10秒超时

                // The label gets either the real path or a placeholder text, depending on which
                // task finishes first.
                if (await Task.WhenAny(storagePathTask, timeoutTask) == timeoutTask)
                {
                    _logger?.LogInformation("获取存储路径超时，使用默认路径");
                    // This placeholder is not a folder, so ChangeStoragePath_Click later finds
                    // that Directory.Exists is false: the dialog gets no initial folder and the
                    // migration prompt is skipped.
                    ModelStoragePathLabel.Text = "获取超时，使用默认路径";
                }
                else
                {
                    // Already completed; an exception from the service is rethrown into the catch
                    // below.
                    var storagePath = await storagePathTask;
                    // The label doubles as the current path that ChangeStoragePath_Click reads
                    // back when choosing a new folder.
                    ModelStoragePathLabel.Text = storagePath;
                    _logger?.LogInformation("默认存储路径: {Path}", storagePath);
                }

                // 更新功能模型显示
                _logger?.LogInformation("正在更新功能模型显示...");
                // Runs after the list so the slot panel and banner reflect the same service state.
                await UpdateFunctionalModelsDisplay();

                _logger?.LogInformation("真实数据加载完成");
            }
            catch (Exception ex)
            {
                // Failures are logged at information level with the message, then the full
                // exception on the next line.
                _logger?.LogInformation("加载真实数据失败: {Error}", ex.Message);
                _logger?.LogInformation("异常详情: {Exception}", ex);
                // Shown here instead of rethrowing, so LoadInitialData continues and marks the
                // status as ready.
                MessageBox.Show($"数据加载失败: {ex.Message}\n\n请检查服务状态或联系技术支持。", "数据加载失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 更新功能模型显示
        /// </summary>
        private async Task UpdateFunctionalModelsDisplay()
        {
            // Refreshes the six slot panels and the required-models banner from one preferences
            // snapshot; failures are only logged, so the panel may show partly updated values.
            try
            {
                // Read once and shared by all five configurable slots below.
                var preferences = await _modelManagementService.GetUserPreferencesAsync();

                // Each slot is resolved in turn; a slot is shown as configured only when its ID is
                // non-empty and at least one availability source confirms it.
                await ApplyConfiguredModelDisplayAsync(
                    preferences.DefaultRouterModelId,
                    CurrentRoutingModelName,
                    CurrentRoutingModelDescription,
                    "尚未绑定智能路由模型。请下载推荐模型，或完成个人路由训练后，点击「更换模型」选用。");

                // Deep reasoning slot; uses the same availability chain as routing, including the
                // personal artifact lookup.
                await ApplyConfiguredModelDisplayAsync(
                    preferences.DefaultDeepReasoningModelId,
                    ReasoningModelName,
                    ReasoningModelDescription,
                    "尚未绑定深度思考模型。请从已下载模型中选择，用于长文生成与复杂推理。");

                // Speech/image understanding slot, stored in DefaultMultimodalModelId.
                await ApplyConfiguredModelDisplayAsync(
                    preferences.DefaultMultimodalModelId,
                    MultimodalModelName,
                    MultimodalModelDescription,
                    "尚未绑定语音/图像理解模型。请下载 Qwen2.5-Omni-3B 等，用于语音转写 / 看图理解（非文生图）。");

                // Image output slot; image pack IDs can pass the availability check through their
                // installed model folder without Ollama.
                await ApplyConfiguredModelDisplayAsync(
                    preferences.DefaultImageGenerationModelId,
                    ImageGenerationModelName,
                    ImageGenerationModelDescription,
                    "尚未绑定图片输出模型。请打开推荐模型下载 Qwen-Image-2512（Q4 默认）并设为默认。");

                // Image edit slot, stored in DefaultImageEditModelId.
                await ApplyConfiguredModelDisplayAsync(
                    preferences.DefaultImageEditModelId,
                    ImageEditModelName,
                    ImageEditModelDescription,
                    "尚未绑定图片编辑模型。请下载 Qwen-Image-Edit 并设为默认。");

                // The code slot is not read from preferences; it always shows fixed placeholder
                // text.
                CodeModelName.Text = "新功能敬请期待";
                CodeModelDescription.Text = "代码生成能力尚未接入业务主链路，配置入口暂不可用。";

                // Runs last so the banner is evaluated after the slot texts are set.
                await RefreshRequiredModelsWarningAsync();
            }
            catch (Exception ex)
            {
                // Logged only; the user sees whatever slot texts were applied before the failure.
                _logger?.LogError(ex, "更新功能模型显示失败");
            }
        }

        /// <summary>
        /// 展示路由配置：有合法预绑定 ID 则显示名称+基座描述；否则显示「未配置」说明。
        /// </summary>
        private async Task ApplyConfiguredModelDisplayAsync(
            string? configuredId,
            TextBlock nameBlock,
            TextBlock descriptionBlock,
            string unconfiguredHint)
        {
            // The configured ID is normalized by the gate's helper first, so this panel and the
            // gate compare IDs the same way.
            var id = RequiredModelsGate.NormalizeId(configuredId);
            // Short-circuits: an empty ID never reaches the availability lookup, which avoids
            // service calls for unbound slots.
            var missing = string.IsNullOrEmpty(id) || !await IsRouterModelDisplayAvailableAsync(id);
            // An ID that is bound but not found by any source is shown the same way as an unbound
            // one.
            if (missing)
            {
                nameBlock.Text = "未配置";
                // The not-configured state uses a distinct colored brush, while configured slots
                // use black.
                nameBlock.Foreground = new SolidColorBrush(Color.FromRgb(0xD9, 0x53, 0x4F));
                descriptionBlock.Text = unconfiguredHint;
                // Returns before any description lookup, so the hint text stays in place.
                return;
            }

            // The raw normalized ID is shown as the name; no display-name lookup is made.
            nameBlock.Text = id;
            nameBlock.Foreground = Brushes.Black;
            // The description prefers personal artifact details, then the service description,
            // then a fixed routing text.
            descriptionBlock.Text = await ResolveRouterModelDescriptionAsync(id);
        }

        /// <summary>Ollama 已下载，或个人本地路由产物（含待训练记录）。</summary>
        private async Task<bool> IsRouterModelDisplayAvailableAsync(string modelId)
        {
            try
            {
                // First source: Ollama. An exception here is swallowed so the next sources are
                // still tried.
                if (_ollamaService != null && await _ollamaService.IsModelDownloadedAsync(modelId))
                    return true;
            }
            catch
            {
                // 忽略，继续查本地个人产物
            }

            // 官方图片模型目录已就绪时视为可用
            try
            {
                // Second source: for IDs recognized as image packs, the model folder under the
                // app's data paths is checked instead of Ollama.
                if (ImageGenCatalog.IsImagePackId(modelId))
                {
                    // Soft cast, so a missing App or paths service just skips this source.
                    var appForDisplay = Application.Current as App;
                    var pathsDisplay = appForDisplay?.Services.GetService<ISydarioDataPaths>();
                    // Requires both the paths service and a ready model folder; otherwise control
                    // falls through to the artifact store.
                    if (pathsDisplay != null && ImageGenPaths.ModelDirReady(pathsDisplay, modelId))
                        return true;
                }
            }
            catch
            {
                // 忽略，继续查个人产物
            }

            // Third source: personal training artifacts registered under an Ollama model name.
            try
            {
                // A hard cast; if the current application is not App, the exception is swallowed
                // by the catch below.
                var artifactStore = ((App)Application.Current).Services
                    .GetService<Sydario.ModelTraining.Personal.IPersonalArtifactStore>();
                // When the store is registered, its answer is final and true or false is returned
                // here.
                if (artifactStore != null)
                {
                    // Looked up by Ollama model name, the same key stored in preferences by
                    // ChangeRoutingModel_Click.
                    var row = await artifactStore.FindByOllamaModelNameAsync(modelId);
                    // Any matching row counts as available, whatever its training state.
                    return row != null;
                }
            }
            catch
            {
                // 忽略
            }

            // Reached only when no source confirmed the model or every lookup threw.
            return false;
        }

        /// <summary>配置区副标题：优先个人训练描述，否则 Ollama 描述。</summary>
        private async Task<string> ResolveRouterModelDescriptionAsync(string modelId)
        {
            // Description priority: personal artifact text first, then the service description,
            // then a fixed routing sentence.
            try
            {
                var artifactStore = ((App)Application.Current).Services
                    .GetService<Sydario.ModelTraining.Personal.IPersonalArtifactStore>();
                if (artifactStore != null)
                {
                    // The same lookup key as the availability check, so a slot shown via a
                    // personal artifact also gets its description.
                    var artifact = await artifactStore.FindByOllamaModelNameAsync(modelId);
                    if (artifact != null)
                    {
                        // A blank Purpose falls back to a fixed phrase; a non-blank one is
                        // trimmed.
                        var purposeText = string.IsNullOrWhiteSpace(artifact.Purpose)
                            ? "提升路由决策与个性化表达"
                            : artifact.Purpose.Trim();
                        // A blank EngineMode is shown as "personal".
                        var mode = string.IsNullOrWhiteSpace(artifact.EngineMode) ? "personal" : artifact.EngineMode;
                        // For example, base model qwen2.5 with mode lora and purpose "x" gives a
                        // first line naming the base and mode, then a second line with the
                        // purpose.
                        return $"个人智能路由 · 基座 {artifact.BaseModel} · {mode}\n训练目的：{purposeText}";
                    }
                }
            }
            catch
            {
                // 忽略
            }

            try
            {
                // Second source: the data service's description for the model.
                var desc = await _modelManagementService.GetModelDescriptionAsync(modelId);
                // Blank text and the service's "description unavailable" text are both rejected,
                // so the fixed fallback is used instead.
                if (!string.IsNullOrWhiteSpace(desc) && desc != "模型描述不可用")
                    return desc;
            }
            catch
            {
                // 忽略
            }

            // Fixed fallback describing the routing role; it is also used for non-routing slots
            // when both sources above give nothing.
            return "智能路由基础模型：用于意图分析与任务路由决策。可在本页更换为已下载模型或个人训练产物。";
        }

        /// <summary>
        /// Answers only from Ollama: false when the service is missing or the call throws,
        /// otherwise the service's answer.
        /// </summary>
        private async Task<bool> IsModelReallyDownloadedAsync(string modelId)
        {
            try
            {
                if (_ollamaService == null)
                    return false;
                return await _ollamaService.IsModelDownloadedAsync(modelId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 刷新「必备项不完整」横幅，判定统一交给 RequiredModelsGate.EvaluateAsync。
        /// </summary>
        private async Task RefreshRequiredModelsWarningAsync()
        {
            // Guards against the named banner control being absent from the loaded XAML.
            if (RequiredModelsWarningBanner == null)
                return;

            RequiredModelsStatus status;
            // Prefers the gate's evaluation so the banner matches whatever the gate decides
            // elsewhere.
            if (_requiredModelsGate != null)
                status = await _requiredModelsGate.EvaluateAsync();
            else
                status = RequiredModelsStatus.NotReady("智能路由模型", "深度思考模型");

            // A ready status hides the banner and leaves its text unchanged.
            if (status.IsReady)
            {
                RequiredModelsWarningBanner.Visibility = Visibility.Collapsed;
                return;
            }

            // The gate's summary is followed by fixed guidance on how to obtain and bind models.
            RequiredModelsWarningText.Text =
                status.SummaryMessage + "。请通过「推荐模型下载」获取模型，" +
                "或选用个人训练产物后，在「智能路由模型 / 功能模型」中完成绑定。";
            // Shown only after the text is set, so a stale message is never made visible.
            RequiredModelsWarningBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 选择模型时的候选来源：已下载模型列表，获取失败时返回空列表
        /// </summary>
        private async Task<List<ModelInfo>> GetDownloadedModelsForSelectionAsync()
        {
            // Candidate source for the selection dialogs; a service failure yields an empty list
            // so the dialog can still open.
            try
            {
                // Same service call as LoadRealData and PerformRealSearch, so the dialogs and the
                // list draw from one source.
                return await _modelManagementService.GetDownloadedModelsAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "获取已下载模型失败");
                // Empty list on failure; callers then add only image or personal entries, if any.
                return new List<ModelInfo>();
            }
        }

        /// <summary>
        /// 基于标签获取真实已下载模型（与 PerformRealSearch 用同一份候选口径，
        /// 避免「更换模型」/「默认模型」弹窗与「已下载模型列表」出现不一致）。
        /// </summary>
        private async Task<List<ModelInfo>> GetDownloadedModelsWithTagAsync(string requiredTag,
            bool includePersonalRouterArtifacts = false)
        {
            // Builds the candidates for one slot: downloaded models carrying the tag, plus
            // installed image models for image tags, plus personal router artifacts when asked
            // for.
            var downloaded = await GetDownloadedModelsForSelectionAsync();
            // The tag match ignores case, and models with null Tags are dropped; for example, Tags
            // ["Router"] matches requiredTag "router".
            var filtered = downloaded
                .Where(m => m.Tags != null && m.Tags.Contains(requiredTag, StringComparer.OrdinalIgnoreCase))
                .ToList();

            // 图片输出/编辑：本机已安装的图片模型一并列入
            if (string.Equals(requiredTag, "image", StringComparison.OrdinalIgnoreCase)
                || string.Equals(requiredTag, "image_edit", StringComparison.OrdinalIgnoreCase))
            {
                // Mutates the filtered list in place, adding installed image models not already
                // present.
                MergeInstalledImageGenModels(filtered, requiredTag);
            }

            // Personal artifacts are only added for the router tag with the flag set; all other
            // calls return here.
            if (!includePersonalRouterArtifacts
                || !string.Equals(requiredTag, "router", StringComparison.OrdinalIgnoreCase))
            {
                return filtered;
            }

            // Names already listed, trimmed and compared ignoring case, so a personal artifact
            // that is also downloaded in Ollama is not listed twice.
            var seen = new HashSet<string>(
                filtered.Select(m => (m.OllamaName ?? m.Name ?? string.Empty).Trim())
                    .Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            try
            {
                // Soft cast; without App there is no service provider, so the downloaded list is
                // returned as is.
                var app = Application.Current as App;
                if (app == null)
                    return filtered;

                var personalArtifacts = app.Services.GetService<Sydario.ModelTraining.Personal.IPersonalLoraTrainingService>();
                var identity = app.Services.GetService<Sydario.App.Services.ILocalUserIdentityService>();
                // The identity service may be absent and is handled below, but the training
                // service is required for this step.
                if (personalArtifacts == null)
                    return filtered;

                // Falls back to a fixed user ID when no identity service is registered or it
                // reports none.
                var userId = identity?.UserId ?? "default_user";
                var artifacts = await personalArtifacts.ListArtifactsAsync(userId);
                // Newest first, so when several artifacts share an Ollama name, the newest is the
                // one added.
                foreach (var artifact in artifacts.OrderByDescending(x => x.CreatedAt))
                {
                    var ollamaName = artifact.OllamaModelName?.Trim();
                    // Skips blank names and any name already in the set; HashSet.Add returns false
                    // for a duplicate.
                    if (string.IsNullOrWhiteSpace(ollamaName) || !seen.Add(ollamaName))
                        continue;

                    // Synthesized entry marked as downloaded, with Source "personal" and a single
                    // router tag, so it shows in the dialog like a regular model.
                    filtered.Add(new ModelInfo
                    {
                        Name = artifact.Name,
                        OllamaName = ollamaName,
                        DisplayName = ollamaName,
                        Description = $"个人路由 · {artifact.EngineMode} · 基座 {artifact.BaseModel}",
                        Tags = new List<string> { "router" },
                        Size = "-",
                        Status = "个人训练",
                        IsDownloaded = true,
                        Source = "personal"
                    });
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning; the candidates gathered so far are still returned.
                _logger?.LogWarning("加载个人路由产物到候选列表失败: {Error}", ex.Message);
            }

            // Downloaded router models first, then personal artifacts newest first.
            return filtered;
        }

        /// <summary>本机已安装的图片模型 → 加入模型选择 / 列表展示候选。</summary>
        private static void MergeInstalledImageGenModels(List<ModelInfo> filtered, string requiredTag)
        {
            // Static because it uses only the application's service provider, not window state; a
            // missing App or image service adds nothing.
            var app = Application.Current as App;
            if (app == null)
                return;

            var imageGen = app.Services.GetService<IImageGenerationService>();
            if (imageGen == null)
                return;

            // The edit tag selects the installed edit models; any other tag, including "image",
            // selects the generation models.
            var catalog = string.Equals(requiredTag, "image_edit", StringComparison.OrdinalIgnoreCase)
                ? imageGen.ListInstalledEditModels()
                : imageGen.ListInstalledGenModels();
            // Same dedup key as the router path: OllamaName, else Name, trimmed and compared
            // ignoring case.
            var seen = new HashSet<string>(
                filtered
                    .Select(m => (m.OllamaName ?? m.Name ?? "").Trim())
                    .Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // Each catalog entry is a pair of model ID and display name.
            foreach (var (mid, dname) in catalog)
            {
                // An image model already returned by the data service keeps its service entry; the
                // local one is skipped.
                if (!seen.Add(mid))
                    continue;
                // The model ID goes into OllamaName, which is the field the dedup key reads first,
                // and the requested tag is reused so it passes the same tag filter.
                filtered.Add(new ModelInfo
                {
                    Name = dname,
                    OllamaName = mid,
                    DisplayName = dname,
                    Description = string.Equals(requiredTag, "image_edit", StringComparison.OrdinalIgnoreCase)
                        ? "本机图片编辑权重（OSS）"
                        : "本机图片输出权重（OSS）",
                    Tags = new List<string> { requiredTag },
                    IsDownloaded = true,
                });
            }
        }

        /// <summary>
        /// 获取可用于智能路由的候选模型：已下载的路由模型及个人训练产物。
        /// </summary>
        private Task<List<ModelInfo>> GetRouterModelCandidatesAsync()
        {
            // Router candidates are the only ones that include personal training artifacts.
            return GetDownloadedModelsWithTagAsync("router", includePersonalRouterArtifacts: true);
        }

        /// <summary>
        /// 设置加载状态
        /// </summary>
        private void SetLoadingState(bool isLoading, string message)
        {
            // Sets the status text and toggles the refresh, search-name, size and type controls
            // together; the last call wins, so nested callers decide the final status.
            _isLoading = isLoading;
            _statusMessage = message;

            // 更新UI
            StatusText.Text = message;
            // Controls are disabled while loading and enabled again on the false call; a handler
            // that throws before its false call is covered by its own catch, which also calls
            // this.
            RefreshButton.IsEnabled = !isLoading;
            SearchNameBox.IsEnabled = !isLoading;
            SizeRangeCombo.IsEnabled = !isLoading;
            TypeCombo.IsEnabled = !isLoading;
        }

        #endregion

        #region 搜索功能

        /// <summary>
        /// 搜索框获得焦点事件
        /// </summary>
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clears the placeholder text on focus and switches to black text; real input equal to
            // the placeholder is treated the same way.
            if (sender is TextBox textBox && textBox.Text == "模型名称")
            {
                textBox.Text = "";
                textBox.Foreground = System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// 搜索框失去焦点事件
        /// </summary>
        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Restores the gray placeholder when the box is left blank or whitespace only.
            if (sender is TextBox textBox && string.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Text = "模型名称";
                textBox.Foreground = System.Windows.Media.Brushes.Gray;
            }
        }

        /// <summary>
        /// 搜索模型事件
        /// </summary>
        private async void SearchModels_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetLoadingState(true, "正在搜索已下载模型...");

                // The placeholder counts as no search term, so an untouched box searches without a
                // keyword filter.
                var searchTerm = SearchNameBox.Text == "模型名称" ? "" : SearchNameBox.Text;
                // Filters come from the selected item's Tag; with nothing selected, or a null Tag,
                // the filter is null and skipped.
                var sizeFilter = (SizeRangeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                var typeFilter = (TypeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

                // PerformRealSearch catches its own exceptions, so the title and count below are
                // still updated after a failed search.
                await PerformRealSearch(searchTerm, sizeFilter, typeFilter);

                // 更新搜索结果标题
                SearchResultsTitle.Text = "搜索结果列表";

                // The count reflects whatever ended up in the list, zero after a failed search.
                SetLoadingState(false, $"搜索完成，找到 {_searchResults.Count} 个模型");
            }
            catch (Exception ex)
            {
                SetLoadingState(false, $"搜索失败: {ex.Message}");
                MessageBox.Show($"搜索失败: {ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 执行真实搜索
        /// </summary>
        private async Task PerformRealSearch(string searchTerm, string? sizeFilter, string? typeFilter)
        {
            // Filters the downloaded list in memory; the service is not asked to search.
            try
            {
                _logger?.LogInformation("开始搜索已下载模型: 关键词='{SearchTerm}', 大小过滤='{SizeFilter}', 类型过滤='{TypeFilter}'",
                    searchTerm, sizeFilter, typeFilter);

                // 清空现有结果
                _searchResults.Clear();

                _logger?.LogInformation("获取所有已下载的模型...");

                // 直接获取已下载的模型，不进行搜索
                var downloadedModels = await _modelManagementService.GetDownloadedModelsAsync();
                _logger?.LogInformation("获取到 {Count} 个已下载模型", downloadedModels.Count);

                // A lazy sequence; each Where below adds a condition, and all conditions must hold
                // for a model to be kept.
                var filteredModels = downloadedModels.AsEnumerable();

                // 应用关键词过滤
                if (!string.IsNullOrEmpty(searchTerm))
                {
                    // Keyword matches Name or Description ignoring case; a null Description simply
                    // does not match.
                    filteredModels = filteredModels.Where(model =>
                        model.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                        (model.Description?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ?? false));
                    _logger?.LogInformation("应用关键词过滤: {SearchTerm}", searchTerm);
                }

                // 应用类型过滤
                if (!string.IsNullOrEmpty(typeFilter))
                {
                    // Requires an exact tag match ignoring case; a model with null Tags is
                    // excluded.
                    filteredModels = filteredModels.Where(model =>
                        model.Tags?.Any(tag => tag.Equals(typeFilter, StringComparison.OrdinalIgnoreCase)) == true);
                    _logger?.LogInformation("应用标签过滤: {TypeFilter}", typeFilter);
                }

                // 应用大小过滤
                if (!string.IsNullOrEmpty(sizeFilter))
                {
                    _logger?.LogInformation("应用大小过滤: {SizeFilter}", sizeFilter);
                    // The size tag selects one of four byte ranges; any other tag keeps every
                    // model.
                    filteredModels = filteredModels.Where(model =>
                    {
                        return sizeFilter switch
                        {
                            "Small" => IsSmallModel(model),
                            "Medium" => IsMediumModel(model),
                            "Large" => IsLargeModel(model),
                            "ExtraLarge" => IsExtraLargeModel(model),
                            _ => true
                        };
                    });
                }

                // 添加搜索结果
                int resultCount = 0;
                // Enumeration runs all the filters now and adds each survivor to the bound
                // collection.
                foreach (var model in filteredModels)
                {
                    _searchResults.Add(model);
                    resultCount++;
                }

                // The counter matches the number of rows added.
                _logger?.LogInformation("搜索完成，最终结果: {Count} 个已下载模型", resultCount);
            }
            catch (Exception ex)
            {
                // Logged at information level; the message box below replaces a rethrow.
                _logger?.LogInformation("搜索失败: {Error}", ex.Message);
                _logger?.LogInformation("搜索异常详情: {Exception}", ex);
                MessageBox.Show($"搜索失败: {ex.Message}\n\n请检查服务状态或联系技术支持。", "搜索失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 按钮事件

        /// <summary>
        /// 获取推荐模型事件
        /// </summary>
        private async void GetRecommended_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 打开推荐下载窗口
                var recommendedWindow = new RecommendedModelsWindow(_modelManagementService, (Application.Current as App)?.Services.GetService<ICdnModelImportService>());
                // Owner makes the dialog center on and stay above this window.
                recommendedWindow.Owner = this;
                // ShowDialog blocks until the dialog closes, so the refresh below sees any
                // downloads made in it.
                recommendedWindow.ShowDialog();

                // 刷新数据
                await LoadInitialData();
                // LoadRealData already calls this method, so the slot panel is refreshed twice.
                await UpdateFunctionalModelsDisplay();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开推荐模型窗口失败: {ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 导入自定义模型事件
        /// </summary>
        private async void ImportModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A hard cast; a failure lands in the catch below.
                var app = (App)Application.Current;
                // GetRequiredService throws when the import service is not registered, which is
                // reported as a failure to open the window.
                var importService = app.Services.GetRequiredService<Sydario.ModelManagement.Services.ICustomModelImportService>();
                var importWindow = new CustomModelImportWindow(importService) { Owner = this };
                // Modal; the result is true only when the dialog sets it that way.
                var dialogResult = importWindow.ShowDialog();

                // 对话框确认，或导入已经成功时，都刷新列表
                if (dialogResult == true || importWindow.ImportSucceeded)
                {
                    // Refreshes when the dialog was confirmed or the import succeeded, so a
                    // successful import closed without confirming still shows up.
                    await LoadInitialData();
                    await UpdateFunctionalModelsDisplay();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "打开导入模型窗口失败");
                MessageBox.Show($"打开导入模型窗口失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 已下载模型被用作「功能模型」时，同步清理预绑定，避免留下无法解析的 ID
        /// </summary>
        private async Task ClearPreferencesIfModelWasBoundAsync(string modelName)
        {
            // Clears every preference slot whose ID equals the deleted model and saves once;
            // failures are only logged so deletion still counts as done.
            try
            {
                var prefs = await _modelManagementService.GetUserPreferencesAsync();
                var changed = false;

                // Each slot is checked on its own, so a model bound to several slots is cleared
                // from all of them.
                if (ModelIdsEqual(prefs.DefaultRouterModelId, modelName))
                {
                    prefs.DefaultRouterModelId = string.Empty;
                    changed = true;
                }
                if (ModelIdsEqual(prefs.DefaultDeepReasoningModelId, modelName))
                {
                    prefs.DefaultDeepReasoningModelId = string.Empty;
                    changed = true;
                }
                if (ModelIdsEqual(prefs.DefaultMultimodalModelId, modelName))
                {
                    prefs.DefaultMultimodalModelId = string.Empty;
                    changed = true;
                }
                if (ModelIdsEqual(prefs.DefaultImageGenerationModelId, modelName))
                {
                    prefs.DefaultImageGenerationModelId = string.Empty;
                    changed = true;
                }
                if (ModelIdsEqual(prefs.DefaultTextModelId, modelName))
                {
                    prefs.DefaultTextModelId = string.Empty;
                    changed = true;
                }
                if (ModelIdsEqual(prefs.DefaultCodeModelId, modelName))
                {
                    prefs.DefaultCodeModelId = string.Empty;
                    changed = true;
                }

                // Saves only when at least one slot changed, avoiding a write when the model was
                // not bound.
                if (changed)
                    await _modelManagementService.SaveUserPreferencesAsync(prefs);
            }
            catch (Exception ex)
            {
                // A warning is logged with the model name; no message box is shown.
                _logger?.LogWarning("删除模型后清理偏好绑定失败: {0} - {1}", modelName, ex.Message);
            }
        }

        /// <summary>
        /// Blank values never match, so an empty slot is not cleared; otherwise comparison trims
        /// and ignores case, e.g. " Qwen2.5 " equals "qwen2.5".
        /// </summary>
        private static bool ModelIdsEqual(string? a, string? b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 刷新列表事件
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // LoadInitialData sets its own busy state and resets it to ready; the final call here
            // then replaces that status with the refresh-complete text.
            try
            {
                SetLoadingState(true, "正在刷新数据...");
                await LoadInitialData();
                SetLoadingState(false, "数据刷新完成");
            }
            catch (Exception ex)
            {
                SetLoadingState(false, $"刷新失败: {ex.Message}");
                MessageBox.Show($"刷新失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 关闭窗口事件
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 删除模型事件
        /// </summary>
        private async void DeleteModel_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the model name; buttons without a string Tag are ignored.
            if (sender is Button button && button.Tag is string modelName)
            {
                // 使用独立弹窗替代原生MessageBox
                if (ModelManagementDialogs.ShowConfirmDialog(
                    "确认删除模型",
                    $"确定要删除模型 {modelName} 吗？",
                    "⚠️ 注意：\n• 删除后将无法恢复\n• 如果该模型正在使用中，删除后需要重新下载\n• 删除操作会同时清理本地配置和缓存",
                    "删除", "取消", MessageBoxImage.Warning, this))
                {
                    try
                    {
                        SetLoadingState(true, $"正在删除模型 {modelName}...");

                        // False means the service reported failure without throwing; exceptions go
                        // to the catch below.
                        var result = await _modelManagementService.DeleteModelAsync(modelName);
                        if (result)
                        {
                            // 如果该模型被用作功能模型，清理预绑定，避免偏好永久指向已删除的模型
                            await ClearPreferencesIfModelWasBoundAsync(modelName);
                            SetLoadingState(false, $"模型 {modelName} 删除完成");
                            MessageBox.Show($"模型 {modelName} 已成功删除！", "删除成功",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                            // Reloads the list; the following call refreshes the slot panel again
                            // after LoadRealData has already done so.
                            await LoadInitialData();
                            await UpdateFunctionalModelsDisplay();
                        }
                        else
                        {
                            // The status shows the failure and the message lists possible causes;
                            // no retry is attempted.
                            SetLoadingState(false, $"模型 {modelName} 删除失败");
                            MessageBox.Show(
                                $"模型 {modelName} 删除失败。\n\n" +
                                $"可能的原因：\n" +
                                $"• Ollama 中模型仍占用/删除 API 失败\n" +
                                $"• Ollama 服务未运行或暂时不可达\n" +
                                $"• 名称与本地配置不一致\n\n" +
                                $"请打开「调试日志」查看「删除模型」详情后重试。",
                                "删除失败",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        SetLoadingState(false, $"删除失败: {ex.Message}");
                        // Logged with the full exception before the message text is matched below.
                        _logger?.LogError(ex, "删除模型 UI 异常: {0}", modelName);
                        // 根据异常类型提供更友好的错误信息
                        string errorMessage;
                        // The user message is chosen by searching the exception text: not-found
                        // markers first, then timeout or network markers, otherwise the raw
                        // message.
                        if (ex.Message.Contains("404") || ex.Message.Contains("Not Found"))
                        {
                            errorMessage = $"模型 {modelName} 不存在或已被删除。";
                        }
                        else if (ex.Message.Contains("timeout") || ex.Message.Contains("网络"))
                        {
                            errorMessage = "删除超时，请检查网络连接和 Ollama 服务状态。";
                        }
                        else
                        {
                            errorMessage = $"删除模型时发生错误：{ex.Message}";
                        }

                        MessageBox.Show(errorMessage, "删除失败",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// 显示模型详情事件
        /// </summary>
        private async void ShowModelDetails_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string modelName)
            {
                try
                {
                    // The details window receives the model name from the button's Tag and the
                    // shared data service.
                    var detailsWindow = new ModelDetailsWindow(modelName, _modelManagementService);
                    detailsWindow.Owner = this;
                    // Modal; TagsChanged is read after it closes.
                    detailsWindow.ShowDialog();

                    // 如果标签被修改了，刷新列表
                    if (detailsWindow.TagsChanged)
                    {
                        // Reloads only when tags changed, since tags decide which slot dialogs
                        // list the model.
                        await LoadInitialData();
                        await UpdateFunctionalModelsDisplay();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"显示模型详情失败: {ex.Message}", "错误", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// 显示验证详情事件
        /// </summary>
        private void ShowValidationDetails_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string modelName)
            {
                // Only shows an informational message naming the model.
                MessageBox.Show($"模型 {modelName} 的验证详情待实现", "提示", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// 更改存储路径事件
        /// </summary>
        private async void ChangeStoragePath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Folder picker from Microsoft.Win32; its result decides which of three branches
                // runs.
                var folderDialog = new OpenFolderDialog
                {
                    Title = "选择模型存储路径"
                };

                // The label may hold placeholder text after a timeout, in which case no initial
                // folder is set.
                if (Directory.Exists(ModelStoragePathLabel.Text))
                {
                    folderDialog.InitialDirectory = ModelStoragePathLabel.Text;
                }

                if (folderDialog.ShowDialog() == true)
                {
                    var newPath = folderDialog.FolderName;
                    // Migration is offered only when the old path is set, differs from the new
                    // one, exists, and holds at least one *.bin file at its top level; otherwise
                    // the final else branch runs.
                    var currentPath = ModelStoragePathLabel.Text;

                    // 检查是否需要迁移现有模型文件
                    if (!string.IsNullOrEmpty(currentPath) && currentPath != newPath && 
                        Directory.Exists(currentPath) && Directory.GetFiles(currentPath, "*.bin").Length > 0)
                    {
                        var migrationResult = MessageBox.Show(
                            $"检测到现有模型文件，是否将模型文件迁移到新路径？\n\n" +
                            $"原路径: {currentPath}\n" +
                            $"新路径: {newPath}\n\n" +
                            $"选择\"是\"将迁移模型文件\n" +
                            $"选择\"否\"将只更改路径配置",
                            "模型文件迁移",
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Question);
                        
                        // Cancel leaves both the configuration and the label unchanged.
                        if (migrationResult == MessageBoxResult.Cancel)
                            return;
                        
                        // Yes migrates files; No only changes the configured path.
                        if (migrationResult == MessageBoxResult.Yes)
                        {
                            // 执行模型文件迁移
                            var migrationDialog = new Window
                            {
                                Title = "模型文件迁移",
                                Width = 400,
                                Height = 200,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                Owner = this,
                                ResizeMode = ResizeMode.NoResize
                            };
                            
                            // Starts at zero and is moved to 50 after the path change succeeds.
                            var progressBar = new ProgressBar
                            {
                                Margin = new Thickness(10)
                            };
                            
                            var statusText = new TextBlock
                            {
                                Margin = new Thickness(10),
                                Text = "正在迁移模型文件..."
                            };
                            
                            // Status text above the progress bar in a plain stack.
                            var stackPanel = new StackPanel
                            {
                                Margin = new Thickness(20)
                            };
                            stackPanel.Children.Add(statusText);
                            stackPanel.Children.Add(progressBar);
                            
                            migrationDialog.Content = stackPanel;
                            // Show, not ShowDialog, so this method continues to the awaits below
                            // while the progress window is open; every branch below closes it.
                            migrationDialog.Show();
                            
                            // The path change is called with true here, with false in the No
                            // branch.
                            try
                            {
                                // 迁移模型文件
                                var success = await _modelManagementService.SetDefaultStoragePathAsync(newPath, true);
                                
                                if (success)
                                {
                                    statusText.Text = "正在配置 Ollama 服务...";
                                    // Progress is set by hand; there is no finer reporting from
                                    // the service.
                                    progressBar.Value = 50;
                                    
                                    // Called after the path change so the Ollama configuration is
                                    // built for the new path.
                                    var configSuccess = await _modelManagementService.ConfigureOllamaStoragePathAsync();
                                    
                                    if (configSuccess)
                                    {
                                        // In this branch the label changes only when both steps
                                        // succeed; the other branches update it even when the
                                        // Ollama step fails.
                                        ModelStoragePathLabel.Text = newPath;
                                        migrationDialog.Close();
                                        
                                        MessageBox.Show(
                                            $"模型存储路径已成功更改并迁移！\n\n" +
                                            $"新路径: {newPath}\n" +
                                            $"Ollama 服务已重新配置",
                                            "路径更改成功",
                                            MessageBoxButton.OK, MessageBoxImage.Information);
                                    }
                                    else
                                    {
                                        migrationDialog.Close();
                                        MessageBox.Show(
                                            "路径更改成功，但 Ollama 服务配置失败。\n请手动重启 Ollama 服务。",
                                            "部分成功",
                                            MessageBoxButton.OK, MessageBoxImage.Warning);
                                    }
                                }
                                else
                                {
                                    // Path change failed: the progress window closes and the label
                                    // stays on the old path.
                                    migrationDialog.Close();
                                    MessageBox.Show("设置存储路径失败", "错误", 
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Closing here keeps the non-modal progress window from staying
                                // open after an exception.
                                migrationDialog.Close();
                                MessageBox.Show($"迁移过程中发生错误：{ex.Message}", "错误", 
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                        else // No - 只更改路径配置
                        {
                            // False asks the service to change the configured path without moving
                            // files.
                            var success = await _modelManagementService.SetDefaultStoragePathAsync(newPath, false);
                            if (success)
                            {
                                // 重新配置 Ollama 存储路径
                                var configSuccess = await _modelManagementService.ConfigureOllamaStoragePathAsync();
                                
                                // Updated whether or not the Ollama step succeeded, since the path
                                // change itself did.
                                ModelStoragePathLabel.Text = newPath;
                                
                                // The success text reminds the user that old files stay in the
                                // previous folder.
                                var message = configSuccess 
                                    ? $"模型存储路径已更改为：\n{newPath}\n\n注意：现有模型文件仍在原路径，需要手动迁移。"
                                    : $"路径更改成功，但 Ollama 服务配置失败。\n请手动重启 Ollama 服务。";
                                    
                                var icon = configSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning;
                                
                                MessageBox.Show(message, "路径更改完成", MessageBoxButton.OK, icon);
                            }
                            else
                            {
                                MessageBox.Show("设置存储路径失败", "错误", 
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                    else
                    {
                        // 没有现有模型文件或路径相同
                        var success = await _modelManagementService.SetDefaultStoragePathAsync(newPath, true);
                        // The call above passes true, the same flag as the migration branch, even
                        // though no files were detected to move.
                        if (success)
                        {
                            // 重新配置 Ollama 存储路径
                            var configSuccess = await _modelManagementService.ConfigureOllamaStoragePathAsync();
                            
                            // Label follows the saved path; the Ollama result only decides the
                            // icon and wording.
                            ModelStoragePathLabel.Text = newPath;
                            
                            var message = configSuccess 
                                ? $"模型存储路径已更改为：\n{newPath}"
                                : $"路径更改成功，但 Ollama 服务配置失败。\n请手动重启 Ollama 服务。";
                                
                            var icon = configSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning;
                            
                            MessageBox.Show(message, "路径更改成功", MessageBoxButton.OK, icon);
                        }
                        else
                        {
                            MessageBox.Show("设置存储路径失败", "错误", 
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the folder dialog and from the branches that have no try
                // of their own.
                MessageBox.Show($"更改存储路径失败：{ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 使用模型事件
        /// </summary>
        private void UseModel_Click(object sender, RoutedEventArgs e)
        {
            // The model name is taken from the button's Tag and handed to the usage dialog helper
            // with an async callback.
            if (sender is Button button && button.Tag is string modelName)
            {
                // 使用独立弹窗替代原生MessageBox
                ModelManagementDialogs.ShowModelUsageDialog(modelName, this, async (selectedModelName, modelType) =>
                {
                    try
                    {
                        // Preferences are fetched fresh inside the callback, so changes saved
                        // elsewhere meanwhile are kept.
                        var preferences = await _modelManagementService.GetUserPreferencesAsync();
                        
                        // 根据模型类型设置对应的默认模型
                        switch (modelType)
                        {
                            // The slot label passed to the callback decides which preference field
                            // is written.
                            case "智能路由模型":
                                preferences.DefaultRouterModelId = selectedModelName;
                                break;
                            case "深度思考模型":
                                preferences.DefaultDeepReasoningModelId = selectedModelName;
                                break;
                            // Both the old and the new label map to the same multimodal field.
                            case "多模态模型":
                            case "语音/图像理解模型":
                                preferences.DefaultMultimodalModelId = selectedModelName;
                                break;
                            case "图片输出模型":
                                preferences.DefaultImageGenerationModelId = selectedModelName;
                                break;
                            case "图片编辑模型":
                                preferences.DefaultImageEditModelId = selectedModelName;
                                break;
                            // Unknown labels show a notice and return before saving.
                            default:
                                MessageBox.Show($"暂不支持将模型绑定为「{modelType}」。",
                                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                        }

                        // False means the service did not persist; no display change is made then.
                        var success = await _modelManagementService.SaveUserPreferencesAsync(preferences);
                        if (success)
                        {
                            // 功能模型变动 → 重新评估必备模型并刷新显示
                            if (_requiredModelsGate != null)
                                await _requiredModelsGate.EvaluateAsync();

                            // Refreshes all slots and the banner; the gate call above does not
                            // update the banner by itself.
                            await UpdateFunctionalModelsDisplay();
                            MessageBox.Show($"已将 {selectedModelName} 设置为默认{modelType}", 
                                "设置成功", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show($"设置默认{modelType}失败", "设置失败", 
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"设置默认模型时发生错误: {ex.Message}", "错误", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
        }

        /// <summary>
        /// 重新拉取模型事件
        /// </summary>
        private async void RepullModel_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation, then has the service repair the model by pulling it again.
            if (sender is Button button && button.Tag is string modelName)
            {
                if (MessageBox.Show($"确定要重新拉取模型 {modelName} 吗？", "确认重新拉取", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        SetLoadingState(true, $"正在重新拉取模型 {modelName}...");

                        // 创建进度报告器
                        var progress = new Progress<WslContainerd.Ollama.DownloadProgressInfo>(progressInfo =>
                        {
                            // Progress is only logged; Progress<T> posts this callback to the
                            // context it was created on, here the UI thread.
                            _logger?.LogDebug("修复进度: {Progress}% - {Status}", progressInfo.ProgressPercentage, progressInfo.StatusMessage);
                            // 进度只记录日志，不在界面显示
                        });

                        // 调用 RepairModelAsync 重新拉取模型
                        var result = await _modelManagementService.RepairModelAsync(modelName, progress);
                        // On success only the list is reloaded; the status text is set first and
                        // then replaced by LoadInitialData.
                        if (result)
                        {
                            SetLoadingState(false, $"模型 {modelName} 重新拉取完成");
                            await LoadInitialData();
                        }
                        else
                        {
                            // Failure leaves the list unchanged.
                            SetLoadingState(false, $"模型 {modelName} 重新拉取失败");
                            MessageBox.Show($"模型 {modelName} 重新拉取失败", "错误", 
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        SetLoadingState(false, $"重新拉取失败: {ex.Message}");
                        MessageBox.Show($"重新拉取失败: {ex.Message}", "错误", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// 更改智能路由模型事件
        /// </summary>
        private async void ChangeRoutingModel_Click(object sender, RoutedEventArgs e)
        {
            // Candidates are gathered before the dialog opens and include personal router
            // artifacts.
            var models = await GetRouterModelCandidatesAsync();
            // The callback receives a model name and saves it as the routing slot.
            ModelManagementDialogs.ShowModelSelectionDialog("智能路由模型", this, async (selectedModelName) =>
            {
                try
                {
                    var preferences = await _modelManagementService.GetUserPreferencesAsync();
                    // Overwrites only the routing slot; other preference fields are saved as read.
                    preferences.DefaultRouterModelId = selectedModelName;

                    var success = await _modelManagementService.SaveUserPreferencesAsync(preferences);
                    if (success)
                    {
                        // 如果目标是个人训练路由模型，将其激活
                        try
                        {
                            // After a successful save, the personal artifacts' active flags are
                            // synced to the chosen name; failures here only log a warning.
                            var app = Application.Current as App;
                            if (app != null)
                            {
                                var personal = app.Services
                                    .GetService<Sydario.ModelTraining.Personal.IPersonalLoraTrainingService>();
                                var store = app.Services
                                    .GetService<Sydario.ModelTraining.Personal.IPersonalArtifactStore>();
                                var identity = app.Services
                                    .GetService<Sydario.App.Services.ILocalUserIdentityService>();
                                // Both the training service and the artifact store are needed; the
                                // identity service may be absent.
                                if (personal != null && store != null)
                                {
                                    var userId = identity?.UserId ?? "default_user";
                                    var artifacts = await personal.ListArtifactsAsync(userId);
                                    // Matches on Ollama model name ignoring case, the same key
                                    // used when listing the candidates.
                                    var target = artifacts.FirstOrDefault(a =>
                                        string.Equals(a.OllamaModelName, selectedModelName, StringComparison.OrdinalIgnoreCase));
                                    if (target != null)
                                    {
                                        // Activation is left to the training service.
                                        await personal.ActivateArtifactAsync(userId, target.Id);
                                    }
                                    else
                                    {
                                        // 选了基座模型：把所有 personal IsActive 清零
                                        foreach (var a in artifacts.Where(x => x.IsActive))
                                        {
                                            // When a non-personal model is chosen, every active
                                            // artifact for this user is marked inactive, one call
                                            // each.
                                            await store.SetActiveArtifactAsync(a.Id, userId, false);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception syncEx)
                        {
                            _logger?.LogWarning("同步个人产物活跃标记失败: {Error}", syncEx.Message);
                        }

                        // Shows the new routing slot with its resolved description.
                        await UpdateFunctionalModelsDisplay();

                        // 切换路由模型可能影响必备模型状态，统一刷新横幅
                        if (_requiredModelsGate != null)
                            await _requiredModelsGate.EvaluateAsync();
                        // UpdateFunctionalModelsDisplay already refreshed the banner; this repeats
                        // it after the explicit gate evaluation.
                        await RefreshRequiredModelsWarningAsync();

                        MessageBox.Show($"已将 {selectedModelName} 设置为默认智能路由模型", 
                            "设置成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("设置默认智能路由模型失败", "设置失败", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"设置默认模型时发生错误: {ex.Message}", "错误", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }, models);
        }

        /// <summary>
        /// 更改深度思考模型事件
        /// </summary>
        private async void ChangeReasoningModel_Click(object sender, RoutedEventArgs e)
        {
            // Candidates are downloaded models tagged deep_reasoning only; personal artifacts are
            // not included.
            var models = await GetDownloadedModelsWithTagAsync("deep_reasoning");
            ModelManagementDialogs.ShowModelSelectionDialog("深度思考模型", this, async (selectedModelName) =>
            {
                try
                {
                    var preferences = await _modelManagementService.GetUserPreferencesAsync();
                    preferences.DefaultDeepReasoningModelId = selectedModelName;

                    var success = await _modelManagementService.SaveUserPreferencesAsync(preferences);
                    if (success)
                    {
                        // Updates only the reasoning slot, with the plain service description, not
                        // the full availability check.
                        await UpdateModelDisplay("深度思考模型", selectedModelName);

                        // 同样要刷新横幅，因为深度思考模型也属于必备功能模型
                        if (_requiredModelsGate != null)
                            await _requiredModelsGate.EvaluateAsync();
                        await RefreshRequiredModelsWarningAsync();

                        MessageBox.Show($"已将 {selectedModelName} 设置为默认深度思考模型", 
                            "设置成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("设置默认深度思考模型失败", "设置失败", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"设置默认模型时发生错误: {ex.Message}", "错误", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }, models);
        }

        /// <summary>
        /// 更改多模态模型事件
        /// </summary>
        private async void ChangeMultimodalModel_Click(object sender, RoutedEventArgs e)
        {
            // Candidates tagged multimodal; the dialog title uses the newer speech/image label.
            var models = await GetDownloadedModelsWithTagAsync("multimodal");
            ModelManagementDialogs.ShowModelSelectionDialog("语音/图像理解模型", this, async (selectedModelName) =>
            {
                try
                {
                    var preferences = await _modelManagementService.GetUserPreferencesAsync();
                    preferences.DefaultMultimodalModelId = selectedModelName;

                    var success = await _modelManagementService.SaveUserPreferencesAsync(preferences);
                    if (success)
                    {
                        // The single-slot update is followed by a full refresh that resets this
                        // slot through the availability chain.
                        await UpdateModelDisplay("语音/图像理解模型", selectedModelName);
                        // The full refresh shows "not configured" if the chosen model is not
                        // confirmed by any source.
                        await UpdateFunctionalModelsDisplay();
                        MessageBox.Show($"已将 {selectedModelName} 设置为默认语音/图像理解模型", 
                            "设置成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("设置默认语音/图像理解模型失败", "设置失败", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"设置默认模型时发生错误: {ex.Message}", "错误", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }, models);
        }

        /// <summary>
        /// 更改图片输出模型事件
        /// </summary>
        private async void ChangeImageGenerationModel_Click(object sender, RoutedEventArgs e)
        {
            // Image output candidates: downloaded models tagged image plus installed generation
            // models.
            var models = await GetDownloadedModelsWithTagAsync("image");
            ModelManagementDialogs.ShowModelSelectionDialog("图片输出模型", this, async (selectedModelName) =>
            {
                try
                {
                    var preferences = await _modelManagementService.GetUserPreferencesAsync();
                    preferences.DefaultImageGenerationModelId = selectedModelName;

                    var success = await _modelManagementService.SaveUserPreferencesAsync(preferences);
                    if (success)
                    {
                        // Immediate single-slot update; the next line then rebuilds every slot.
                        await UpdateModelDisplay("图片输出模型", selectedModelName);
                        await UpdateFunctionalModelsDisplay();
                        MessageBox.Show($"已将 {selectedModelName} 设置为默认图片输出模型", 
                            "设置成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("设置默认图片输出模型失败", "设置失败", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"设置默认模型时发生错误: {ex.Message}", "错误", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }, models);
        }

        /// <summary>
        /// 更改图片编辑模型事件
        /// </summary>
        private async void ChangeImageEditModel_Click(object sender, RoutedEventArgs e)
        {
            // Image edit candidates: downloaded models tagged image_edit plus installed edit
            // models.
            var models = await GetDownloadedModelsWithTagAsync("image_edit");
            ModelManagementDialogs.ShowModelSelectionDialog("图片编辑模型", this, async (selectedModelName) =>
            {
                try
                {
                    var preferences = await _modelManagementService.GetUserPreferencesAsync();
                    preferences.DefaultImageEditModelId = selectedModelName;

                    var success = await _modelManagementService.SaveUserPreferencesAsync(preferences);
                    if (success)
                    {
                        // Same two-step update as the other image slot.
                        await UpdateModelDisplay("图片编辑模型", selectedModelName);
                        await UpdateFunctionalModelsDisplay();
                        MessageBox.Show($"已将 {selectedModelName} 设置为默认图片编辑模型",
                            "设置成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("设置默认图片编辑模型失败", "设置失败",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"设置默认模型时发生错误: {ex.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }, models);
        }

        /// <summary>
        /// 更新模型显示
        /// </summary>
        private async Task UpdateModelDisplay(string modelType, string modelName)
        {
            // Sets one slot's name, black text and description by its display label; unknown
            // labels change nothing.
            try
            {
                // 获取模型描述
                var description = await GetModelDescriptionAsync(modelName);
                
                // The label strings must match those passed by the Change*Model handlers exactly.
                switch (modelType)
                {
                    case "智能路由模型":
                        CurrentRoutingModelName.Text = modelName;
                        CurrentRoutingModelName.Foreground = Brushes.Black;
                        CurrentRoutingModelDescription.Text = description;
                        break;
                    case "深度思考模型":
                        ReasoningModelName.Text = modelName;
                        ReasoningModelName.Foreground = Brushes.Black;
                        ReasoningModelDescription.Text = description;
                        break;
                    // The old and the new multimodal label update the same controls.
                    case "多模态模型":
                    case "语音/图像理解模型":
                        MultimodalModelName.Text = modelName;
                        MultimodalModelName.Foreground = Brushes.Black;
                        MultimodalModelDescription.Text = description;
                        break;
                    case "图片输出模型":
                        ImageGenerationModelName.Text = modelName;
                        ImageGenerationModelName.Foreground = Brushes.Black;
                        ImageGenerationModelDescription.Text = description;
                        break;
                    case "图片编辑模型":
                        ImageEditModelName.Text = modelName;
                        ImageEditModelName.Foreground = Brushes.Black;
                        ImageEditModelDescription.Text = description;
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "更新模型显示失败");
            }
        }

        /// <summary>
        /// 获取模型描述
        /// </summary>
        private async Task<string> GetModelDescriptionAsync(string modelName)
        {
            // Description lookup used by UpdateModelDisplay; unlike
            // ResolveRouterModelDescriptionAsync it neither checks personal artifacts nor rejects
            // the service's placeholder text.
            try
            {
                _logger?.LogInformation("正在获取模型描述: {ModelName}", modelName);

                // 只从真实服务获取模型描述
                var description = await _modelManagementService.GetModelDescriptionAsync(modelName);
                _logger?.LogInformation("获取到模型描述: {ModelName} - {Description}", modelName, description);
                return description;
            }
            catch (Exception ex)
            {
                _logger?.LogInformation("获取模型描述失败: {ModelName} - {Error}", modelName, ex.Message);
                // On failure a text naming the model is returned so the slot still gets a
                // description.
                return $"模型 {modelName} 的描述获取失败";
            }
        }

        /// <summary>
        /// 判断是否为小模型
        /// </summary>
        private bool IsSmallModel(ModelInfo model)
        {
            // Unparsable sizes become 0, so they always fall in the small range.
            var size = ParseModelSize(model.Size);
            // Below 1073741824 bytes; e.g. "800 MB" is 838860800 bytes and counts as small.
            return size < 1024 * 1024 * 1024L; // 小于1GB
        }

        /// <summary>
        /// 判断是否为中等模型
        /// </summary>
        private bool IsMediumModel(ModelInfo model)
        {
            var size = ParseModelSize(model.Size);
            // From 1 GB up to but not including 7 GB; e.g. "4.7 GB" is about 5046586572 bytes and
            // counts as medium.
            return size >= 1024 * 1024 * 1024L && size < 7L * 1024 * 1024 * 1024L; // 1GB-7GB
        }

        /// <summary>
        /// 判断是否为大模型
        /// </summary>
        private bool IsLargeModel(ModelInfo model)
        {
            var size = ParseModelSize(model.Size);
            // From 7 GB up to but not including 30 GB.
            return size >= 7L * 1024 * 1024 * 1024L && size < 30L * 1024 * 1024 * 1024L; // 7GB-30GB
        }

        /// <summary>
        /// 判断是否为超大模型
        /// </summary>
        private bool IsExtraLargeModel(ModelInfo model)
        {
            var size = ParseModelSize(model.Size);
            // 30 GB and above; the four ranges do not overlap and together cover every value.
            return size >= 30L * 1024 * 1024 * 1024L; // 大于30GB
        }

        /// <summary>
        /// 解析模型大小字符串
        /// </summary>
        private long ParseModelSize(string sizeString)
        {
            // Converts text like "4.7 GB" to bytes; every unrecognized form yields 0.
            if (string.IsNullOrEmpty(sizeString))
                return 0;

            try
            {
                // 按空格拆分数值与单位，单位转换为大写
                var cleanSize = sizeString.Trim().Split(' ');
                // Exactly two space-separated parts are required; "4.7GB" is one part and returns
                // 0.
                if (cleanSize.Length != 2)
                    return 0;

                // double.Parse uses the current culture and throws on non-numeric text, which the
                // catch turns into 0.
                var number = double.Parse(cleanSize[0]);
                // Upper-casing makes "gb" and "GB" equivalent.
                var unit = cleanSize[1].ToUpper();

                // Multiplies by powers of 1024 and truncates toward zero on the cast to long.
                return unit switch
                {
                    "B" => (long)number,
                    "KB" => (long)(number * 1024),
                    "MB" => (long)(number * 1024 * 1024),
                    "GB" => (long)(number * 1024 * 1024 * 1024),
                    "TB" => (long)(number * 1024L * 1024 * 1024 * 1024),
                    _ => 0
                };
            }
            catch
            {
                // Any parse failure yields 0, which places the model in the small range.
                return 0;
            }
        }

        #endregion

        #region 验证功能

        /// <summary>
        /// 验证单个模型
        /// </summary>
        private async void VerifyModel_Click(object sender, RoutedEventArgs e)
        {
            // Verifies one model named by the button's Tag, reports the result, then reloads the
            // list.
            if (sender is Button button && button.Tag is string modelName)
            {
                try
                {
                    SetLoadingState(true, $"正在验证模型 {modelName}...");

                    // Verification failures come back as a result object; only unexpected errors
                    // throw.
                    var result = await _modelManagementService.VerifyModelIntegrityAsync(modelName);
                    
                    if (result.IsValid)
                    {
                        MessageBox.Show($"模型 {modelName} 验证通过！", "验证成功",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // A blank error message is replaced by a generic failure text.
                        var errorMessage = string.IsNullOrEmpty(result.ErrorMessage) ? "验证失败" : result.ErrorMessage;
                        MessageBox.Show($"模型 {modelName} 验证失败：{errorMessage}", "验证失败",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // Reload after the message box so any status the service changed is shown.
                    await RefreshModelList();
                    SetLoadingState(false, "验证完成");
                }
                catch (Exception ex)
                {
                    SetLoadingState(false, $"验证失败: {ex.Message}");
                    MessageBox.Show($"验证模型失败: {ex.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// 验证选中的模型
        /// </summary>
        private async void VerifySelectedModels_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the IsSelected flag on each bound ModelInfo; with none selected, the method
                // stops before any service call.
                var selectedModels = _searchResults.Where(m => m.IsSelected).ToList();
                if (selectedModels.Count == 0)
                {
                    MessageBox.Show("请先选择要验证的模型", "提示", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                SetLoadingState(true, $"正在验证 {selectedModels.Count} 个模型...");

                // Verification is keyed by OllamaName, not by the display Name.
                var modelNames = selectedModels.Select(m => m.OllamaName).ToList();
                // One batch call for all the selected models.
                var results = await _modelManagementService.VerifyModelsIntegrityAsync(modelNames);

                // Success and failure counts come from the returned results, not from the number
                // of models sent.
                var successCount = results.Count(r => r.IsValid);
                var failCount = results.Count - successCount;

                MessageBox.Show($"验证完成！\n成功: {successCount} 个\n失败: {failCount} 个", 
                    "批量验证结果", MessageBoxButton.OK, MessageBoxImage.Information);

                await RefreshModelList();
                SetLoadingState(false, "批量验证完成");
            }
            catch (Exception ex)
            {
                SetLoadingState(false, $"批量验证失败: {ex.Message}");
                MessageBox.Show($"批量验证失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 验证全部模型
        /// </summary>
        private async void VerifyAllModels_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty list returns before the confirmation prompt.
                if (_searchResults.Count == 0)
                {
                    MessageBox.Show("没有可验证的模型", "提示", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Asks for confirmation because every listed model is checked.
                var result = MessageBox.Show(
                    $"确定要验证所有 {_searchResults.Count} 个模型吗？\n这可能需要较长时间。", 
                    "确认验证", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;

                SetLoadingState(true, $"正在验证所有 {_searchResults.Count} 个模型...");

                // Only the models currently in the list are verified, so a filtered search narrows
                // this set.
                var modelNames = _searchResults.Select(m => m.OllamaName).ToList();
                var results = await _modelManagementService.VerifyModelsIntegrityAsync(modelNames);

                var successCount = results.Count(r => r.IsValid);
                var failCount = results.Count - successCount;

                MessageBox.Show($"验证完成！\n成功: {successCount} 个\n失败: {failCount} 个", 
                    "全体验证结果", MessageBoxButton.OK, MessageBoxImage.Information);

                await RefreshModelList();
                SetLoadingState(false, "全体验证完成");
            }
            catch (Exception ex)
            {
                SetLoadingState(false, $"全体验证失败: {ex.Message}");
                MessageBox.Show($"全体验证失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 刷新模型列表
        /// </summary>
        private async Task RefreshModelList()
        {
            // Calls LoadRealData directly without SetLoadingState, so the caller's busy state and
            // status stay in effect until it resets them; this also replaces any search results
            // with the full downloaded list.
            try
            {
                // 直接刷新已下载的模型列表，而不是搜索结果
                await LoadRealData();
            }
            catch (Exception ex)
            {
                // LoadRealData handles its own errors, so this catch only logs what escapes it.
                _logger?.LogError(ex, "刷新模型列表失败");
            }
        }

        #endregion
    }
}
