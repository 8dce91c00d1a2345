/*
 * Drives a WPF window for reflex and router model training for one local user. It pulls classic
 * training tasks and trained models from the injected services, and personal LoRA jobs and
 * artifacts, preferences, reports and A/B data from optional services in the App provider. Master
 * lists are split into reflex and router views that the grids and list box are bound to. A
 * DispatcherTimer calls RefreshAllAsync, which an Interlocked flag keeps from running twice at
 * once; while a personal job is pending or running, polling switches to every 3 seconds. The
 * constructor binds collections, resolves the user, subscribes to completion notifications and
 * only then starts loading. A missing optional service makes the matching panel or action return
 * early, mostly with a status text or message box.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Services;
using Sydario.ModelManagement.Models;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Configuration;
using WslContainerd.Logging.Abstractions;

using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using WslContainerd.Ollama;
using Sydario.ModelTraining.Personal;
using Sydario.ModelTraining.Services;
using ModelType = Sydario.ModelTraining.API.ModelType;
using DataFormat = Sydario.ModelTraining.API.DataFormat;

namespace Sydario.App
{
    /// <summary>
    /// 模型训练和管理窗口
    /// </summary>
    public partial class ModelTrainingWindow : Window
    {
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Handles classic models: training history, model listing, creating, starting and stopping
        /// tasks, deploying, rolling back and deleting.
        /// </summary>
        private readonly IModelTrainingService _modelTrainingService;
        /// <summary>
        /// Its availability check stands for "deployed" in the model lists. It also runs the test
        /// inference and undeploys the reflex model.
        /// </summary>
        private readonly IModelInferenceService _modelInferenceService;
        /// <summary>
        /// Master list of classic training tasks, newest first, as returned by
        /// GetTrainingHistoryAsync. RebuildTaskViews splits it into the reflex and router task
        /// views, so it must be filled before that runs.
        /// </summary>
        private ObservableCollection<TrainingTask> _trainingTasks = new ObservableCollection<TrainingTask>();
        /// <summary>
        /// Bound to ReflexTasksDataGrid in InitializeData. It is refilled only by RebuildTaskViews.
        /// UpdateStatistics counts its tasks in total and those in the Training state.
        /// </summary>
        private ObservableCollection<TrainingTask> _reflexTasks = new ObservableCollection<TrainingTask>();
        /// <summary>
        /// Bound to RouterTasksDataGrid. RebuildTaskViews fills it with classic router tasks, but
        /// RefreshPersonalJobsAsync clears it and refills it with personal jobs. Once both have
        /// run, as in LoadDataAsync and RefreshAllAsync, it holds personal jobs only.
        /// </summary>
        private ObservableCollection<TrainingTask> _routerTasks = new ObservableCollection<TrainingTask>();
        /// <summary>
        /// Master model list: classic models with their deployment state, followed by personal
        /// artifacts wrapped as Router-type UserTrainedModel items. RebuildModelViews reads it.
        /// </summary>
        private ObservableCollection<UserModelViewItem> _userModels = new ObservableCollection<UserModelViewItem>();
        /// <summary>
        /// Reflex models from the last rebuild. It is the pool that _currentReflexModel is chosen
        /// from.
        /// </summary>
        private ObservableCollection<UserModelViewItem> _reflexModels = new ObservableCollection<UserModelViewItem>();
        /// <summary>
        /// Bound to RouterModelsListBox. The model counters in UpdateStatistics and the names used
        /// for the product-name preview come from here.
        /// </summary>
        private ObservableCollection<UserModelViewItem> _routerModels = new ObservableCollection<UserModelViewItem>();
        /// <summary>
        /// Items of RouterBaseModelComboBox: downloaded router bases first, then personal
        /// artifacts. LoadRouterBaseModelOptionsAsync replaces its contents in one pass.
        /// </summary>
        private ObservableCollection<BaseModelOption> _baseModelOptions = new ObservableCollection<BaseModelOption>();
        /// <summary>
        /// Reflex model that the reflex tab's deploy, undeploy and test buttons act on. It is
        /// picked in RebuildModelViews and is null when no reflex model exists.
        /// </summary>
        private UserModelViewItem? _currentReflexModel;
        /// <summary>
        /// Starts at -1, so the first real tab switch always differs from it and is handled.
        /// </summary>
        private int _lastTrainingTabIndex = -1;
        /// <summary>
        /// True while code, not the user, changes the base selection or display name. The ComboBox
        /// handler checks it so these changes do not overwrite the name.
        /// </summary>
        private bool _suppressRouterNameSync;
        /// <summary>
        /// Re-entry guard for LoadRouterBaseModelOptionsAsync. A plain bool is enough because the
        /// method is started and resumed on the UI thread.
        /// </summary>
        private bool _loadingBaseModels;
        /// <summary>
        /// IDs of tasks seen in the Completed state during a load. Being a set, repeated loads do
        /// not add an ID twice.
        /// </summary>
        private readonly HashSet<string> _notifiedCompletedTaskIds = new();
        
        // 用户标识
        private string _currentUserId = "default_user";
        
        // 自动刷新定时器
        private readonly DispatcherTimer _autoRefreshTimer;

        // 刷新串行保护（防止 Tick 重叠触发）
        private int _refreshInFlight = 0;

        // 自动刷新间隔（秒）
        private int _autoRefreshIntervalSeconds = 30;

        // ===== 构造与初始化 =====

        public ModelTrainingWindow(
            IWslContainerdLogger logger,
            IModelTrainingService modelTrainingService,
            IModelInferenceService modelInferenceService)
        {
            // Must run before any other step, because InitializeData and the timer setup use
            // controls declared in XAML.
            InitializeComponent();

            // Null services throw at construction instead of failing later inside an event
            // handler.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _modelTrainingService = modelTrainingService ?? throw new ArgumentNullException(nameof(modelTrainingService));
            _modelInferenceService = modelInferenceService ?? throw new ArgumentNullException(nameof(modelInferenceService));

            // 初始化自动刷新定时器（刷新频率由设置/界面控制）
            _autoRefreshTimer = new DispatcherTimer();
            // The handler is attached once here. Every later start and stop of the timer reuses
            // it.
            _autoRefreshTimer.Tick += AutoRefreshTimer_Tick;
            // The starting interval is 30 seconds, but the timer is not started yet. LoadDataAsync
            // starts it only if the checkbox is checked; personal-job polling can also start it.
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(_autoRefreshIntervalSeconds);

            // Must run before any load, so the loads fill the same collection instances that the
            // controls are bound to.
            InitializeData();
            // Resolve the user before subscribing and loading, because both use _currentUserId. If
            // no identity service is registered, "default_user" is kept.
            ResolveCurrentUserId();
            // Subscribed after the user is resolved, because the handler filters notifications by
            // _currentUserId.
            SubscribeTrainingLifecycleNotifications();
            // Loading is fire-and-forget. LoadDataAsync catches its own exceptions and reports
            // them in a message box.
            _ = LoadDataAsync();

            // Logs the user id that was resolved, which is the value every service call from this
            // window uses.
            _logger.LogInformation("模型训练管理窗口初始化完成，用户={UserId}", _currentUserId);
        }

        /// <summary>训练完成通知 → 自动刷新模型列表与反馈训练状态。</summary>
        private void SubscribeTrainingLifecycleNotifications()
        {
            // Outside a running App, or with another Application type, this is null and there is
            // no subscription.
            var app = Application.Current as App;
            var notifier = app?.Services.GetService<ITrainingLifecycleNotifier>();
            // Without a notifier, finished training only shows up on the next timer or manual
            // refresh.
            if (notifier is null) return;

            // Notifications for other users are ignored. The UI work is marshalled through the
            // Dispatcher before any control is touched.
            notifier.TrainingCompleted += async (_, model) =>
            {
                // A notification whose UserId does not equal the current id exactly, compared
                // ordinally, is ignored.
                if (model.UserId != _currentUserId) return;
                await Dispatcher.InvokeAsync(async () =>
                {
                    // Models are reloaded first because UpdateStatistics reads the reflex and
                    // router views that this reload rebuilds. The full, non-light status load then
                    // refreshes readiness, report, quality and A/B text.
                    await LoadUserModelsAsync();
                    await LoadFeedbackTrainingStatusAsync();
                    UpdateStatistics();
                    // Replaces the status bar text with a completion message that contains the
                    // model name.
                    StatusTextBlock.Text = $"模型「{model.ModelName}」训练完成并已尝试自动部署";
                });
            };
        }
        
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitializeData()
        {
            // The collections are recreated before binding, so the grids and list boxes are bound
            // to these instances.
            _trainingTasks = new ObservableCollection<TrainingTask>();
            _reflexTasks = new ObservableCollection<TrainingTask>();
            _routerTasks = new ObservableCollection<TrainingTask>();
            _userModels = new ObservableCollection<UserModelViewItem>();
            _reflexModels = new ObservableCollection<UserModelViewItem>();
            _routerModels = new ObservableCollection<UserModelViewItem>();
            _baseModelOptions = new ObservableCollection<BaseModelOption>();
            // Only the reflex and router views and the base options are bound here. The master
            // lists are worked on only in code.
            ReflexTasksDataGrid.ItemsSource = _reflexTasks;
            RouterTasksDataGrid.ItemsSource = _routerTasks;
            RouterModelsListBox.ItemsSource = _routerModels;
            RouterBaseModelComboBox.ItemsSource = _baseModelOptions;

            // Reflex defaults. StartReflexTrainingButton_Click reads these boxes with int.Parse
            // and float.Parse, so text that does not parse throws, and that handler's catch shows
            // the error.
            ReflexPurposeTextBox.Text = "根据近期反馈覆盖更新条件反射模型，提升路由效率";
            ReflexMaxEpochsTextBox.Text = "100";
            ReflexLearningRateTextBox.Text = "0.001";
            ReflexBatchSizeTextBox.Text = "32";
            // Router defaults. StartRouterTrainingButton_Click falls back to these same values
            // when a box does not parse.
            RouterPurposeTextBox.Text = "提升路由决策与个性化表达";
            RouterMaxEpochsTextBox.Text = "3";
            RouterLearningRateTextBox.Text = "0.0002";
            RouterBatchSizeTextBox.Text = "4";
            RouterDisplayNameTextBox.Text = "Sydario-intelligent-router";
            // Called while the name lists are still empty, so the preview starts from sequence
            // data with no existing names.
            UpdateRouterProductNamePreview();
        }
        
        /// <summary>
        /// 加载数据
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                // Loading status. It is replaced by the completion or failure text below, or by
                // the auto-refresh text if the timer starts.
                StatusTextBlock.Text = "正在加载数据...";

                // Order matters: tasks and models must be rebuilt before personal jobs replace the
                // router tasks, and UpdateStatistics must run after all three so it counts the
                // final views.
                await LoadTrainingTasksAsync();
                await LoadUserModelsAsync();
                await RefreshPersonalRouterStateAsync();
                UpdateStatistics();
                // The light status load skips the data report, quality summary and A/B queries.
                // Those panels stay empty until a full status load runs.
                await LoadFeedbackTrainingStatusAsync(light: true);
                // Base options load last. Besides the ComboBox, this fills the VRAM gate and
                // pending-sample text and refreshes personal jobs again.
                await LoadRouterBaseModelOptionsAsync();

                // Stamped only when every step above completed without throwing.
                LastUpdateTextBlock.Text = $"最后更新: {DateTime.Now:HH:mm:ss}";
                StatusTextBlock.Text = "数据加载完成";

                _logger.LogInformation("模型训练数据加载完成");
                
                // 只有在自动刷新已启用时才启动定时器
                if (AutoRefreshCheckBox.IsChecked == true)
                {
                    // Starts at the current interval, 30 seconds unless the box was applied
                    // earlier. A timer already running is left as it is.
                    StartAutoRefresh();
                }
            }
            catch (Exception ex)
            {
                // Most inner loads log and swallow their own errors. The personal job listing in
                // RefreshPersonalRouterStateAsync does not, so its failures end up here along with
                // any UI exception.
                _logger.LogError(ex, "加载模型训练数据失败");
                StatusTextBlock.Text = "数据加载失败";
                System.Windows.MessageBox.Show($"加载数据时发生错误：{ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 加载训练任务
        /// </summary>
        private async Task LoadTrainingTasksAsync()
        {
            try
            {
                // If this call throws, the catch below runs before the list is cleared, so the
                // previous tasks stay visible.
                var tasks = await _modelTrainingService.GetTrainingHistoryAsync(_currentUserId);
                
                _trainingTasks.Clear();
                // Sorted newest first by CreatedAt. RebuildTaskViews sorts the same way again.
                foreach (var task in tasks.OrderByDescending(t => t.CreatedAt))
                {
                    _trainingTasks.Add(task);
                    if (task.Status == TrainingTaskStatus.Completed)
                    {
                        // Completed tasks present at load time are recorded here, so that only
                        // tasks that finish after this point count as newly completed.
                        _notifiedCompletedTaskIds.Add(task.Id);
                    }
                }

                // Must follow the refill, because the reflex and router views are derived only
                // from _trainingTasks.
                RebuildTaskViews();
            }
            catch (Exception ex)
            {
                // Logged only. The views keep whatever they held before.
                _logger.LogError(ex, "加载训练任务失败");
            }
        }
        
        /// <summary>
        /// 加载用户模型
        /// </summary>
        private async Task LoadUserModelsAsync()
        {
            try
            {
                // If this throws, the catch leaves the previous models and views in place.
                var models = await _modelTrainingService.ListUserModelsAsync(_currentUserId);

                // Cleared only after the listing succeeded. From here on, a failure leaves the
                // list partly filled and RebuildModelViews is skipped.
                _userModels.Clear();
                foreach (var model in models)
                {
                    // Deployment state is read from the inference service, one await per model, in
                    // sequence.
                    var isDeployed = await _modelInferenceService.IsModelAvailableAsync(model.Id);
                    _userModels.Add(new UserModelViewItem
                    {
                        Model = model,
                        IsDeployed = isDeployed
                    });
                }

                // 合并个人训练产物（每用户 LoRA 版本），供路由页选用/试推理/转换
                string? currentRouterOllama = null;
#pragma warning disable CA1416
                // CA1416 is the platform-compatibility analyzer. Its warnings are silenced around
                // the personal-training calls.
                if (System.Windows.Application.Current is App app)
                {
                    try
                    {
                        // Optional service. Its only use here is to find which Ollama model is the
                        // user's default router.
                        var prefs = app.Services.GetService<IUserPreferencesService>();
                        if (prefs != null)
                        {
                            var pref = await prefs.GetUserPreferencesAsync();
                            // Stays null when the preference service is missing or throws. Then no
                            // artifact is marked current.
                            currentRouterOllama = pref.DefaultRouterModelId;
                        }
                    }
                    catch { /* 偏好服务失败忽略 */ }

                    // Without this service only classic models are listed. A throw from
                    // ListArtifactsAsync goes to the outer catch.
                    var personal = app.Services.GetService<IPersonalLoraTrainingService>();
                    if (personal != null)
                    {
                        var artifacts = await personal.ListArtifactsAsync(_currentUserId);
                        foreach (var art in artifacts)
                        {
                            // A personal artifact counts as deployed and current only when its
                            // Ollama name matches the user's default router model, ignoring case.
                            // An artifact without an Ollama name is never current.
                            var isCurrent = !string.IsNullOrWhiteSpace(art.OllamaModelName)
                                            && string.Equals(art.OllamaModelName, currentRouterOllama, StringComparison.OrdinalIgnoreCase);
                            // Wrapping the artifact as a Router-type UserTrainedModel makes
                            // IsRouterModel place it in the router list next to classic router
                            // models.
                            _userModels.Add(new UserModelViewItem
                            {
                                PersonalArtifactId = art.Id,
                                OllamaModelName = art.OllamaModelName,
                                EngineMode = art.EngineMode,
                                IsDeployed = isCurrent,
                                IsCurrentRouter = isCurrent,
                                Model = new UserTrainedModel
                                {
                                    Id = art.Id.ToString("N"),
                                    UserId = art.UserId,
                                    ModelName = art.Name,
                                    ModelType = ModelType.Router,
                                    Version = art.Version,
                                    ModelFilePath = art.LocalPath ?? art.OllamaModelName ?? string.Empty,
                                    IsActive = isCurrent,
                                    Accuracy = 0f,
                                    CreatedAt = art.CreatedAt,
                                    Description = string.IsNullOrWhiteSpace(art.EngineMode)
                                        ? $"基座 {art.BaseModel}"
                                        : $"基座 {art.BaseModel} · {art.EngineMode} · 样本 {art.SampleCount}"
                                }
                            });
                        }
                    }
                }
#pragma warning restore CA1416

                // Must come after both sources are merged, because the views and
                // _currentReflexModel are derived from _userModels.
                RebuildModelViews();
                // Model names have changed, so the preview is recomputed to keep its sequence
                // number clear of the names now listed.
                UpdateRouterProductNamePreview();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "加载用户模型失败");
            }
        }
        
        /// <summary>
        /// Null when nothing is selected or the selected object is not a UserModelViewItem. Every
        /// model-tab button handler checks for that.
        /// </summary>
        private UserModelViewItem? GetSelectedModelItem() => RouterModelsListBox.SelectedItem as UserModelViewItem;

        private UserTrainedModel? GetSelectedModel() => GetSelectedModelItem()?.Model;

        /// <summary>
        /// Follows whatever RebuildModelViews last chose. Null means no reflex model.
        /// </summary>
        private UserTrainedModel? GetCurrentReflexModel() => _currentReflexModel?.Model;

        /// <summary>
        /// 解析当前本地用户标识。
        /// </summary>
        private void ResolveCurrentUserId()
        {
            if (System.Windows.Application.Current is App app)
            {
                // A missing service or a null UserId keeps the current value, so the id is never
                // set to null.
                _currentUserId = app.Services.GetService<ILocalUserIdentityService>()?.UserId ?? _currentUserId;
            }
        }

        /// <summary>
        /// Resolved on every call instead of being cached, so a service registered later is still
        /// found.
        /// </summary>
        private AutoTrainingTriggerService? ResolveAutoTrainingService()
        {
            if (System.Windows.Application.Current is App app)
            {
                return app.Services.GetService<AutoTrainingTriggerService>();
            }
            return null;
        }

        private async Task LoadTrainingDataReportAsync()
        {
            try
            {
                if (System.Windows.Application.Current is not App app)
                {
                    TrainingDataReportTextBlock.Text = "数据报告: 服务未就绪";
                    return;
                }

                var trainingDataService = app.Services.GetService<RoutingTrainingDataService>();
                if (trainingDataService == null)
                {
                    TrainingDataReportTextBlock.Text = "数据报告: 未配置";
                    return;
                }

                // The report's SummaryLine always comes first. The warnings, if any, follow on a
                // second line.
                var report = await trainingDataService.GetTrainingDataReportAsync(_currentUserId, true);
                // Warnings are joined with a middle-dot separator. With no warnings nothing is
                // appended.
                var warnings = report.Warnings.Count > 0
                    ? $"\n⚠ {string.Join(" · ", report.Warnings)}"
                    : string.Empty;
                TrainingDataReportTextBlock.Text = $"数据报告: {report.SummaryLine}{warnings}";
            }
            catch (Exception ex)
            {
                // Only the message is logged, at warning level. The panel shows a failure text in
                // place of the report.
                _logger.LogWarning("加载训练数据报告失败: {Error}", ex.Message);
                TrainingDataReportTextBlock.Text = "数据报告: 加载失败";
            }
        }

        private async Task LoadAbExperimentStatusAsync()
        {
            try
            {
                if (System.Windows.Application.Current is not App app)
                {
                    AbExperimentStatusTextBlock.Text = "A/B 实验: 服务未就绪";
                    return;
                }

                // Resolved from the App provider by concrete type. If it is not registered, the
                // panel says so and nothing else is queried.
                var abManager = app.Services.GetService<Sydario.IntelligentRouting.AB.AbTestManager>();
                if (abManager == null)
                {
                    AbExperimentStatusTextBlock.Text = "A/B 实验: 未配置";
                    return;
                }

                // With no active routing experiment there is nothing to show beyond that message.
                var experiment = await abManager.GetActiveRoutingExperimentAsync();
                if (experiment == null)
                {
                    AbExperimentStatusTextBlock.Text = "A/B 实验: 当前无运行中实验";
                    return;
                }

                var stats = await abManager.GetExperimentStatsAsync(experiment.Id);
                // Sample counts and a leader are shown only when stats exist for both variants.
                // Otherwise only the experiment's two model names are shown.
                if (stats?.VariantA != null && stats.VariantB != null)
                {
                    // A null winner is shown as a dash, so the line keeps the same shape.
                    var winner = abManager.DecideWinner(stats) ?? "—";
                    AbExperimentStatusTextBlock.Text =
                        $"A/B「{experiment.Name}」A:{stats.VariantA.TotalSamples} B:{stats.VariantB.TotalSamples} · 领先: {winner}";
                }
                else
                {
                    AbExperimentStatusTextBlock.Text = $"A/B「{experiment.Name}」运行中 · A={experiment.ModelA} · B={experiment.ModelB}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("加载 A/B 实验状态失败: {Error}", ex.Message);
                AbExperimentStatusTextBlock.Text = "A/B 实验: 加载失败";
            }
        }

        private async Task LoadRoutingQualitySummaryAsync()
        {
            try
            {
                if (System.Windows.Application.Current is not App app)
                {
                    RoutingQualityTextBlock.Text = "推理质量: 服务未就绪";
                    return;
                }
                var metricsService = app.Services.GetService<RoutingInferenceMetricsService>();
                if (metricsService == null)
                {
                    RoutingQualityTextBlock.Text = "推理质量: 未配置";
                    return;
                }

                // The summary is built in three lines: inference counts by source, then the
                // feedback agreement, then the service's own summary line.
                var summary = await metricsService.GetQualitySummaryAsync(_currentUserId);
                // AgreementRate is formatted with P0 as a whole percentage, so 0.756 shows as
                // about 76 percent in the current culture.
                RoutingQualityTextBlock.Text =
                    $"推理质量: 共 {summary.InferenceCount} 次 · 训练模型 {summary.TrainedModelInferenceCount} · Ollama {summary.OllamaInferenceCount}\n" +
                    $"反馈对齐 {summary.AgreementRate:P0}（关联 {summary.LinkedFeedbackCount}，👎关联 {summary.NegativeFeedbackLinked}）\n" +
                    summary.SummaryLine;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("加载推理质量摘要失败: {Error}", ex.Message);
                RoutingQualityTextBlock.Text = "推理质量: 加载失败";
            }
        }

        private async Task LoadFeedbackTrainingStatusAsync(bool light = false)
        {
            try
            {
                // Without the trigger service, all three status areas show "not configured" and
                // manual training is disabled.
                var trigger = ResolveAutoTrainingService();
                if (trigger == null)
                {
                    FeedbackSummaryTextBlock.Text = "反馈服务未就绪";
                    AutoTrainingStatusTextBlock.Text = "状态: 未配置";
                    TriggerFeedbackTrainingButton.IsEnabled = false;
                    return;
                }

                // The default token means this load cannot be cancelled. The light flag is passed
                // on to the service as well.
                var status = await trigger.GetTrainingReadinessAsync(_currentUserId, default, light);
                FeedbackProgressBar.Value = status.ProgressPercent;
                FeedbackSummaryTextBlock.Text =
                    $"训练进度: 👍 {status.CorrectFeedbackCount} / {status.RequiredSamples}  ·  可训练样本 {status.UsableSampleCount}  ·  总计 {status.TotalFeedbackCount}（👎 {status.IncorrectFeedbackCount}）";

                // Cooldown text is appended only when days remain. For example, 2 adds a two-day
                // note and 0 adds nothing.
                var cooldown = status.CooldownRemainingDays > 0 ? $" · 冷却剩余 {status.CooldownRemainingDays} 天" : string.Empty;
                // The same reason text gets a check mark when training can be triggered and an
                // hourglass when it cannot.
                AutoTrainingStatusTextBlock.Text = status.CanTrigger
                    ? $"✅ {status.Reason}{cooldown}"
                    : $"⏳ {status.Reason}{cooldown}";

                // Falls back to a fixed text when the service gives no background status line. The
                // two trigger times are then appended to it.
                BackgroundTrainingStatusTextBlock.Text = status.BackgroundStatusLine ?? "后台巡检: 未配置";
                if (status.LastFeedbackTriggerAt.HasValue)
                {
                    // Trigger times are converted to local time before they are formatted.
                    BackgroundTrainingStatusTextBlock.Text += $"\n反馈触发: {status.LastFeedbackTriggerAt.Value.ToLocalTime():yyyy-MM-dd HH:mm}";
                }
                if (status.LastManualTriggerAt.HasValue)
                {
                    BackgroundTrainingStatusTextBlock.Text += $"\n手动触发: {status.LastManualTriggerAt.Value.ToLocalTime():yyyy-MM-dd HH:mm}";
                }

                // A light load skips the report, quality and A/B queries. The timer refresh and
                // the first load use the light form.
                if (!light)
                {
                    await LoadTrainingDataReportAsync();
                    await LoadRoutingQualitySummaryAsync();
                    await LoadAbExperimentStatusAsync();
                }

                // The minimum comes from GetManualTrainingMinSamples, so it is the same threshold
                // whether the light or full load ran.
                var minSamples = GetManualTrainingMinSamples();
                // Manual training is enabled once usable samples reach the same minimum that
                // StartReflexTrainingButton_Click checks.
                TriggerFeedbackTrainingButton.IsEnabled = status.UsableSampleCount >= minSamples;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("加载反馈训练状态失败: {Error}", ex.Message);
                AutoTrainingStatusTextBlock.Text = "状态: 加载失败";
            }
        }

        private async void TriggerFeedbackTrainingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var trigger = ResolveAutoTrainingService();
                if (trigger == null)
                {
                    System.Windows.MessageBox.Show("自动训练服务未配置", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                StatusTextBlock.Text = "正在从反馈数据启动训练...";
                // Disabled while the request is in flight to block a second click. The status
                // reload in finally decides its final state.
                TriggerFeedbackTrainingButton.IsEnabled = false;

                // A false result is reported as a probable shortage of feedback, not as an error.
                var started = await trigger.StartManualTrainingFromFeedbackAsync(_currentUserId);
                if (started)
                {
                    System.Windows.MessageBox.Show("已根据反馈数据创建并启动训练任务", "成功",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    // Only tasks are reloaded after a start, because the new task appears in the
                    // task history.
                    await LoadTrainingTasksAsync();
                }
                else
                {
                    System.Windows.MessageBox.Show("未能启动训练，请确认反馈数量是否充足", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }

                // The full, non-light load runs here, so the report, quality and A/B panels are
                // refreshed too.
                await LoadFeedbackTrainingStatusAsync();
                UpdateStatistics();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "从反馈启动训练失败");
                System.Windows.MessageBox.Show($"启动训练失败：{ex.Message}", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // The status bar is reset before the final status reload, so that reload's text is
                // what stays on screen.
                StatusTextBlock.Text = "就绪";
                // Reload the status even after a failure, so the trigger button's enabled state
                // reflects the current readiness.
                await LoadFeedbackTrainingStatusAsync();
            }
        }

        /// <summary>
        /// 更新统计信息
        /// </summary>
        private void UpdateStatistics()
        {
            // Model counters use the router view only. Reflex models are summed up separately in
            // the current-reflex text.
            TotalModelsTextBlock.Text = _routerModels.Count.ToString();
            // IsActive and IsDeployed come from the view item, so for personal artifacts both mean
            // "current default router".
            ActiveModelsTextBlock.Text = _routerModels.Count(m => m.IsActive).ToString();
            DeployedModelsTextBlock.Text = _routerModels.Count(m => m.IsDeployed).ToString();
            // The training counter looks only at reflex tasks. Router jobs show their progress in
            // their own text block.
            TrainingModelsTextBlock.Text = _reflexTasks.Count(t => t.Status == TrainingTaskStatus.Training).ToString();
            ReflexTaskCountTextBlock.Text = _reflexTasks.Count.ToString();

            if (_currentReflexModel != null)
            {
                // Accuracy is shown with P1, so 0.923 becomes about 92.3 percent.
                AverageAccuracyTextBlock.Text = $"{_currentReflexModel.Accuracy:P1}";
                ReflexCurrentModelTextBlock.Text =
                    $"{_currentReflexModel.ModelName}\n准确率 {_currentReflexModel.Accuracy:P1} · 部署 {_currentReflexModel.DeployStatusText} · 活跃 {_currentReflexModel.IsActive}";
            }
            else
            {
                AverageAccuracyTextBlock.Text = "—";
                ReflexCurrentModelTextBlock.Text = "尚未训练 / 未部署（训练后将覆盖为 Sydario-reflex）";
            }

            // Also set by RefreshPersonalJobsAsync. Setting it here keeps the hint right after a
            // rebuild that runs without the personal service.
            RouterTasksEmptyHint.Visibility = _routerTasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// 开始条件反射训练
        /// </summary>
        private async void StartReflexTrainingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusTextBlock.Text = "正在准备条件反射训练数据...";
                // Disabled for the whole attempt. The finally block re-enables it on every path,
                // including the early returns.
                StartReflexTrainingButton.IsEnabled = false;

                if (System.Windows.Application.Current is not App app)
                {
                    System.Windows.MessageBox.Show("应用服务未就绪", "错误",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                var trainingDataService = app.Services.GetService<RoutingTrainingDataService>();
                if (trainingDataService == null)
                {
                    System.Windows.MessageBox.Show("训练数据服务未配置，请检查数据库连接", "错误",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Builds the samples and a blocklist of negative inputs from feedback. The
                // blocklist is passed to the request unchanged.
                var package = await trainingDataService.PrepareTrainingPackageFromFeedbackAsync(_currentUserId, true);
                // A null sample array is treated as empty, so the check below reports 0 samples
                // instead of throwing.
                var allSamples = package.TrainingData.Samples ?? Array.Empty<TrainingSample>();
                var minSamples = GetManualTrainingMinSamples();

                // The minimum comes from AutoTrainingOptions, or 4 if that is not registered.
                // Samples are counted after the data service removes duplicates, so repeated
                // inputs do not help reach it.
                if (allSamples.Length < minSamples)
                {
                    System.Windows.MessageBox.Show(
                        $"当前可训练样本不足（{allSamples.Length}/{minSamples}）。\n请对不同问题点击 👍 积累多样化的正确反馈（相同输入会去重）。",
                        "反馈数据不足",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                // Used both to size the local split and as the configuration's ValidationSplit.
                const float validationRatio = 0.2f;
                // The first 20% of samples, at least one, go to validation. With 10 samples that
                // is 2 validation and 8 training; with 4 samples, 4 × 0.2 rounds down to 0 and is
                // raised to 1, leaving 3 for training.
                var validationCount = Math.Max(1, (int)(allSamples.Length * validationRatio));
                // The split follows the order the package returns, with no shuffle. The first
                // samples always become the validation set.
                var validationSet = allSamples.Take(validationCount).ToArray();
                var trainingSet = allSamples.Skip(validationCount).ToArray();

                // A training set can only be empty when there is a single sample. In that case the
                // one sample is used for both training and validation, so neither set is empty.
                if (trainingSet.Length == 0)
                {
                    trainingSet = allSamples;
                    validationSet = allSamples.Take(Math.Min(1, allSamples.Length)).ToArray();
                }

                StatusTextBlock.Text = "正在创建训练任务...";

                // The model name is fixed, so every reflex run targets the same model, as the
                // success message says it will be overwritten.
                var request = new CreateTrainingTaskRequest
                {
                    UserId = _currentUserId,
                    ModelName = "Sydario-reflex",
                    ModelType = ModelType.Reflex,
                    Purpose = string.IsNullOrWhiteSpace(ReflexPurposeTextBox.Text)
                        ? "覆盖更新条件反射模型"
                        : ReflexPurposeTextBox.Text.Trim(),
                    EnableReflex = true,
                    Configuration = new TrainingConfiguration
                    {
                        Epochs = int.Parse(ReflexMaxEpochsTextBox.Text),
                        LearningRate = float.Parse(ReflexLearningRateTextBox.Text),
                        BatchSize = int.Parse(ReflexBatchSizeTextBox.Text),
                        ValidationSplit = validationRatio
                    },
                    TrainingData = new TrainingData
                    {
                        SourceType = DataSourceType.UserUploaded,
                        Samples = trainingSet,
                        Format = DataFormat.Json
                    },
                    ValidationData = new TrainingData
                    {
                        SourceType = DataSourceType.UserUploaded,
                        Samples = validationSet,
                        Format = DataFormat.Json
                    },
                    NegativeInputBlocklist = package.NegativeInputBlocklist
                };

                // The task is created before it is started. A creation failure throws into the
                // catch below without starting anything.
                var task = await _modelTrainingService.CreateTrainingTaskAsync(request);

                // The progress callback may run off the UI thread, so it goes through
                // Dispatcher.Invoke. It only updates a task already in _trainingTasks. Progress
                // reported before the task is added there is dropped.
                if (await _modelTrainingService.StartTrainingAsync(task.Id, progress =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        var existingTask = _trainingTasks.FirstOrDefault(t => t.Id == task.Id);
                        if (existingTask != null)
                        {
                            existingTask.Progress = progress;
                        }
                    });
                }))
                {
                    // Added to the master list right away so progress callbacks can find it. The
                    // reload that follows replaces the list with the service's copy.
                    _trainingTasks.Add(task);
                    await LoadTrainingTasksAsync();
                    await LoadUserModelsAsync();
                    UpdateStatistics();
                    await LoadFeedbackTrainingStatusAsync();
                    // This status load runs twice in a row. The second call repeats the same
                    // non-light load.
                    await LoadFeedbackTrainingStatusAsync();

                    System.Windows.MessageBox.Show(
                        $"条件反射训练已开始（训练集 {trainingSet.Length} 条，验证集 {validationSet.Length} 条）。\n完成后将覆盖更新「Sydario-reflex」。",
                        "成功",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    // Logged only after the user has closed the success message box.
                    _logger.LogInformation("训练任务创建成功: {TaskId}", task.Id);
                }
                else
                {
                    // A false start leaves the created task with the service. It is not added
                    // here, so it shows up at the next task reload.
                    System.Windows.MessageBox.Show("训练任务启动失败", "错误",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "创建训练任务失败");
                System.Windows.MessageBox.Show($"创建训练任务时发生错误：{ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                StartReflexTrainingButton.IsEnabled = true;
                StatusTextBlock.Text = "就绪";
            }
        }
        
        /// <summary>
        /// 查看任务详情
        /// </summary>
        private void ViewTaskButton_Click(object sender, RoutedEventArgs e)
        {
            // The row's button carries its TrainingTask in Tag. Any other sender or tag does
            // nothing.
            if (sender is Button button && button.Tag is TrainingTask task)
            {
                // Missing progress is shown as 0 percent instead of being left out.
                var progress = task.Progress?.ProgressPercentage ?? 0;
                // Phase progress values are formatted with P0, so 0.5 shows as a whole-number
                // percentage of about 50.
                var phaseProgressText = task.Progress?.PhaseProgress != null && task.Progress.PhaseProgress.Count > 0
                    ? string.Join(Environment.NewLine, task.Progress.PhaseProgress.Select(kv => $"{kv.Key}: {kv.Value:P0}"))
                    : "暂无";
                var metricsText = task.Result?.Metrics != null
                    ? string.Join(Environment.NewLine, task.Result.Metrics.Select(kv => $"{kv.Key}: {kv.Value}"))
                    : "暂无";
                // Picks out the top-N ratio metrics for their own section, using the same metrics
                // dictionary as the generic list above.
                var topLabelsText = BuildTopLabelsText(task.Result?.Metrics);
                // A CreatedAt of DateTime.MinValue is treated as unset. Missing start, completion,
                // path and result values each get a placeholder.
                var taskDetails = $"任务ID: {task.Id}\r\n" +
                                  $"模型名称: {task.ModelName}\r\n" +
                                  $"模型类型: {task.ModelType}\r\n" +
                                  $"状态: {task.Status}\r\n" +
                                  $"进度: {progress}%\r\n" +
                                  $"当前阶段: {task.Progress?.CurrentPhase.ToString() ?? "未开始"}\r\n" +
                                  $"阶段进度:\r\n{phaseProgressText}\r\n" +
                                  $"创建时间: {(task.CreatedAt == DateTime.MinValue ? "未记录" : task.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"))}\r\n" +
                                  $"开始时间: {(task.StartedAt.HasValue ? task.StartedAt.Value.ToString("yyyy-MM-dd HH:mm:ss") : "未开始")}\r\n" +
                                  $"完成时间: {(task.CompletedAt.HasValue ? task.CompletedAt.Value.ToString("yyyy-MM-dd HH:mm:ss") : "未完成")}\r\n" +
                                  $"模型路径: {task.Result?.ModelFilePath ?? "未生成"}\r\n" +
                                  $"验证准确率: {(task.Result != null ? task.Result.FinalAccuracy.ToString() : "未计算")}\r\n" +
                                  $"验证损失: {(task.Result != null ? task.Result.FinalLoss.ToString() : "未计算")}\r\n" +
                                  $"指标:\r\n{metricsText}\r\n" +
                                  $"Top标签占比:\r\n{topLabelsText}";
                System.Windows.MessageBox.Show(
                    taskDetails,
                    "任务详情",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }
        
        /// <summary>
        /// 刷新任务列表
        /// </summary>
        private async void RefreshTasksButton_Click(object sender, RoutedEventArgs e)
        {
            // The handler works for any sender, but the busy label is shown only when the sender
            // is a Button.
            var btn = sender as Button;
            // The original content is kept so it can be restored. If it was null, the fixed
            // refresh label is used.
            var originalContent = btn?.Content;
            try
            {
                if (btn != null)
                {
                    btn.IsEnabled = false;
                    btn.Content = "刷新中…";
                }
                StatusTextBlock.Text = "正在刷新...";
                // If a timer refresh is already running, this returns at once without loading, and
                // the button comes back right away.
                await RefreshAllAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "刷新列表失败");
                System.Windows.MessageBox.Show($"刷新列表时发生错误：{ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                if (btn != null)
                {
                    btn.IsEnabled = true;
                    // Restored in finally, so the button is never left disabled or showing the
                    // busy text.
                    btn.Content = originalContent ?? "刷新";
                }
                StatusTextBlock.Text = "就绪";
            }
        }

        private void AutoRefreshCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Applied before starting, so a newly started timer already has the clamped interval
            // from the box.
            ApplyAutoRefreshInterval();
            StartAutoRefresh();
        }

        private void AutoRefreshCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Stops the timer only if it is running. Personal-job polling can start it again while
            // the box is unchecked.
            StopAutoRefresh();
        }

        /// <summary>
        /// 根据界面输入应用自动刷新间隔（秒），并钳制到 [5, 3600]。
        /// </summary>
        private void ApplyAutoRefreshInterval()
        {
            // If the text does not parse, the last interval that was applied stays in effect.
            if (!int.TryParse(AutoRefreshIntervalTextBox.Text, out var seconds))
                seconds = _autoRefreshIntervalSeconds;

            // Clamp to the range 5 to 3600 seconds. For example, "2" becomes 5 and "9000" becomes
            // 3600. The clamped value is written back to the box, so the box shows what is
            // actually used.
            if (seconds < 5) seconds = 5;
            // Clamped to the range 5 to 3600 seconds.
            if (seconds > 3600) seconds = 3600;

            // Stored here because StartAutoRefresh's status text and UpdateRouterTrainingBusyUi's
            // fallback read this field.
            _autoRefreshIntervalSeconds = seconds;
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(_autoRefreshIntervalSeconds);
            AutoRefreshIntervalTextBox.Text = _autoRefreshIntervalSeconds.ToString();
        }

        private void StartAutoRefresh()
        {
            // Calling it again while the timer runs changes nothing, including the status text and
            // the current interval.
            if (!_autoRefreshTimer.IsEnabled)
            {
                _autoRefreshTimer.Start();
                // Reports the interval stored in the field. If polling set the timer to 3 seconds,
                // that is not the interval shown here.
                StatusTextBlock.Text = $"自动刷新中（每{_autoRefreshIntervalSeconds}s）";
            }
        }

        private void StopAutoRefresh()
        {
            if (_autoRefreshTimer.IsEnabled)
            {
                // The status text changes only when a running timer was actually stopped.
                _autoRefreshTimer.Stop();
                StatusTextBlock.Text = "自动刷新已关闭";
            }
        }
        
        /// <summary>
        /// async void is needed for a Tick handler. The catch keeps an exception from escaping onto
        /// the dispatcher.
        /// </summary>
        private async void AutoRefreshTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // 自动刷新数据
                await RefreshAllAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "自动刷新失败");
            }
        }

        /// <summary>
        /// 全量刷新：任务/模型/个人产物/状态统计。内部串行保护，防止定时器 Tick 重叠。
        /// </summary>
        private async Task RefreshAllAsync()
        {
            // Only one refresh runs at a time: if a timer tick or a button click arrives while a
            // refresh is still awaiting, CompareExchange sees 1 and the call returns without doing
            // anything. Every path resets the flag in the finally block.
            if (Interlocked.CompareExchange(ref _refreshInFlight, 1, 0) != 0) return;
            // The same steps as LoadDataAsync, minus the base-option reload and the timer start,
            // so a tick does not reset the user's ComboBox choice.
            try
            {
                await LoadTrainingTasksAsync();
                await LoadUserModelsAsync();
                await RefreshPersonalRouterStateAsync();
                UpdateStatistics();
                // The light status load keeps each tick from running the report, quality and A/B
                // queries.
                await LoadFeedbackTrainingStatusAsync(light: true);
                // Stamped only when every load above completed without throwing.
                LastUpdateTextBlock.Text = $"最后更新: {DateTime.Now:HH:mm:ss}";
            }
            finally
            {
                // Clear the flag even when a load throws, or every later refresh would be skipped
                // for the life of the window.
                Interlocked.Exchange(ref _refreshInFlight, 0);
            }
        }

        /// <summary>
        /// 仅刷新个人路由训练任务列表及训练中状态。
        /// </summary>
        private async Task RefreshPersonalRouterStateAsync()
        {
            // Without the App or the personal service the router view is left untouched, so it
            // keeps the classic router tasks from RebuildTaskViews.
            if (System.Windows.Application.Current is not App app)
            {
                return;
            }

            var personal = app.Services.GetService<IPersonalLoraTrainingService>();
            if (personal == null)
            {
                return;
            }

            // Exceptions from listing jobs are not caught here. They reach whichever caller
            // started the refresh.
            await RefreshPersonalJobsAsync(personal);
        }

        /// <summary>
        /// 停止训练任务
        /// </summary>
        private async void StopTaskButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is TrainingTask task)
            {
                try
                {
                    // Nothing reaches the service until the user answers Yes.
                    var result = System.Windows.MessageBox.Show(
                        $"确定要停止训练任务 '{task.ModelName}' 吗？",
                        "确认",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);

                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        // If this throws, the catch below runs and the local status is not
                        // changed.
                        await _modelTrainingService.StopTrainingAsync(task.Id);
                        
                        // 更新本地集合中的状态
                        task.Status = TrainingTaskStatus.Cancelled;
                        
                        // 刷新列表
                        await LoadTrainingTasksAsync();
                        // Recomputed after the reload, so the training counter drops the stopped
                        // task.
                        UpdateStatistics();
                        
                        System.Windows.MessageBox.Show("训练任务已停止", "成功", 
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        _logger.LogInformation("训练任务已停止: {TaskId}", task.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "停止训练任务失败: {TaskId}", task.Id);
                    System.Windows.MessageBox.Show($"停止训练任务时发生错误：{ex.Message}", "错误", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }
        
        /// <summary>
        /// 部署模型
        /// </summary>
        private async void DeployModelButton_Click(object sender, RoutedEventArgs e)
        {
            // No selection means no action and no message. The buttons are disabled then anyway.
            var modelItem = GetSelectedModelItem();
            if (modelItem == null)
            {
                return;
            }

            try
            {
#pragma warning disable CA1416
                // 个人 LoRA 产物 → 设为当前智能路由（IUserPreferences）
                if (modelItem.IsPersonalLora && modelItem.PersonalArtifactId.HasValue)
                {
                    // Personal artifacts are never sent to the training service's deploy call.
                    // They are activated through the personal service, as the existing note says.
                    if (System.Windows.Application.Current is not App app)
                    {
                        return;
                    }

                    var personal = app.Services.GetService<IPersonalLoraTrainingService>();
                    if (personal == null)
                    {
                        System.Windows.MessageBox.Show("个人路由训练服务未就绪", "错误",
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return;
                    }

                    // Activation needs an Ollama name, because that name is what later marks the
                    // artifact current when compared with the default router preference.
                    if (string.IsNullOrWhiteSpace(modelItem.OllamaModelName))
                    {
                        System.Windows.MessageBox.Show(
                            "该产物没有可用的 Ollama 模型名（create 可能失败）。请重新训练或检查本机 Ollama。",
                            "无法设为智能路由",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                        return;
                    }

                    StatusTextBlock.Text = "正在设为智能路由模型...";
                    // Activates the artifact for this user. The reload below then marks it current
                    // by comparing its Ollama name with the preference.
                    await personal.ActivateArtifactAsync(_currentUserId, modelItem.PersonalArtifactId.Value);

                    System.Windows.MessageBox.Show(
                        $"已将「{modelItem.ModelName}」设为默认智能路由模型。\nOllama：{modelItem.OllamaModelName}\n\n" +
                        "下一轮对话将使用该模型；换回官方模型请到「模型管理 → 智能路由 → 更换模型」。",
                        "已设为智能路由",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);

                    // Both lists are reloaded, because the current-router flags and the personal
                    // base options can both change.
                    await LoadUserModelsAsync();
                    await LoadRouterBaseModelOptionsAsync();
                    UpdateStatistics();
                    // Returning here skips the classic deploy. The finally block still resets the
                    // status bar.
                    return;
                }
#pragma warning restore CA1416

                var model = modelItem.Model;
                StatusTextBlock.Text = "正在部署模型...";
                // Classic deploy uses the model id. On success both lists and the full status are
                // reloaded.
                await _modelTrainingService.DeployTrainedModelAsync(model.Id);
                
                System.Windows.MessageBox.Show($"模型 '{model.ModelName}' 部署成功", "成功", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                
                _logger.LogInformation("模型部署成功: {ModelId}", model.Id);
                
                // 重新加载模型列表
                await LoadUserModelsAsync();
                UpdateStatistics();
                // The full status load runs, so the quality and A/B panels also reflect the
                // deployment.
                await LoadFeedbackTrainingStatusAsync();
            }
            catch (Exception ex)
            {
                // The log names the selected item's model id for either path, since personal items
                // also carry an Id built from the artifact id.
                _logger.LogError(ex, "设为智能路由/部署失败: {ModelId}", modelItem.Model.Id);
                System.Windows.MessageBox.Show($"操作失败：{ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                StatusTextBlock.Text = "就绪";
            }
        }

        /// <summary>
        /// 回滚当前活跃的智能路由模型
        /// </summary>
        private async void RollbackModelButton_Click(object sender, RoutedEventArgs e)
        {
            var modelItem = GetSelectedModelItem();
            if (modelItem == null)
            {
                return;
            }

            try
            {
#pragma warning disable CA1416
                // Personal artifacts roll back along their own parent chain. A false result means
                // there is no parent version.
                if (modelItem.IsPersonalLora && modelItem.PersonalArtifactId.HasValue)
                {
                    if (System.Windows.Application.Current is not App app)
                    {
                        return;
                    }

                    var personal = app.Services.GetService<IPersonalLoraTrainingService>();
                    if (personal == null)
                    {
                        return;
                    }

                    // Confirmation is asked inside the personal branch, after the service is
                    // found. A missing service returns without any prompt.
                    var confirmLora = System.Windows.MessageBox.Show(
                        $"将「{modelItem.ModelName}」回滚到父版本，并设为当前智能路由，是否继续？",
                        "确认回滚",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);
                    if (confirmLora != System.Windows.MessageBoxResult.Yes)
                    {
                        return;
                    }

                    StatusTextBlock.Text = "正在回滚并设为智能路由...";
                    // On success the parent version becomes the current router, so the lists and
                    // base options are reloaded below.
                    var okLora = await personal.RollbackToParentAsync(_currentUserId, modelItem.PersonalArtifactId.Value);
                    if (!okLora)
                    {
                        System.Windows.MessageBox.Show("没有可回滚的父版本（可能是开新训练线的首版）。", "提示",
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }

                    System.Windows.MessageBox.Show("已回滚父版本并设为智能路由。", "成功",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    await LoadUserModelsAsync();
                    await LoadRouterBaseModelOptionsAsync();
                    UpdateStatistics();
                    return;
                }
#pragma warning restore CA1416

                var selectedModel = modelItem.Model;
                // The classic confirmation names the selected model, even though the rollback
                // below goes by type.
                var confirm = System.Windows.MessageBox.Show(
                    $"将回滚「{selectedModel.ModelName}」到同类型的上一版本并尝试自动部署，是否继续？",
                    "确认回滚",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                if (confirm != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }

                StatusTextBlock.Text = "正在回滚模型...";
                // Classic models roll back by model type for this user, not by the selected
                // model's ID. A null result means there is no earlier version.
                var rolled = await _modelTrainingService.RollbackActiveModelAsync(_currentUserId, selectedModel.ModelType);
                if (rolled == null)
                {
                    System.Windows.MessageBox.Show("没有可回滚的历史模型版本", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                System.Windows.MessageBox.Show($"已回滚至模型「{rolled.ModelName}」", "成功",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // Only the model list is reloaded here. Tasks and feedback status are left as they
                // were.
                await LoadUserModelsAsync();
                UpdateStatistics();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "回滚模型失败");
                System.Windows.MessageBox.Show($"回滚失败：{ex.Message}", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                StatusTextBlock.Text = "就绪";
            }
        }

        /// <summary>
        /// 导出训练数据
        /// </summary>
        private async void ExportTrainingDataButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (System.Windows.Application.Current is not App app)
                {
                    return;
                }

                // Resolved by concrete type from the App provider. A missing registration is
                // reported to the user.
                var exportService = app.Services.GetService<RoutingTrainingDataExportService>();
                if (exportService == null)
                {
                    System.Windows.MessageBox.Show("导出服务未配置", "错误",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                StatusTextBlock.Text = "正在导出训练数据...";
                // The service picks the file location and returns its path, which is shown in
                // full.
                var filePath = await exportService.ExportToFileAsync(_currentUserId);
                System.Windows.MessageBox.Show($"训练数据已导出至:\n{filePath}", "导出完成",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "导出训练数据失败");
                System.Windows.MessageBox.Show($"导出失败：{ex.Message}", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                StatusTextBlock.Text = "就绪";
            }
        }
        
        /// <summary>
        /// 删除模型
        /// </summary>
        private async void DeleteModelButton_Click(object sender, RoutedEventArgs e)
        {
            var modelItem = GetSelectedModelItem();
            if (modelItem == null)
            {
                return;
            }

            // Deleting personal artifacts is blocked here. The message gives the reason: the
            // training history and the rollback chain are kept.
            if (modelItem.IsPersonalLora)
            {
                System.Windows.MessageBox.Show(
                    "个人路由产物暂不支持从本页删除（保留训练历史与回滚链）。\n可取消激活，或选用其他产物作为活跃版。",
                    "提示",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Read outside the try, so the catch can log its id if deletion throws.
            var selectedModel = modelItem.Model;
            try
            {
                var result = System.Windows.MessageBox.Show(
                    $"确定要删除模型 '{selectedModel.ModelName}' 吗？此操作不可撤销。",
                    "确认删除",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // A false result means the service declined to delete. An exception is
                    // reported separately in the catch.
                    var success = await _modelTrainingService.DeleteModelAsync(selectedModel.Id);
                    
                    if (success)
                    {
                        // The list is reloaded only after a successful delete, so the deleted
                        // model leaves the view and the counters.
                        await LoadUserModelsAsync();
                        UpdateStatistics();
                        System.Windows.MessageBox.Show("模型已删除", "成功", 
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        _logger.LogInformation("模型删除成功: {ModelId}", selectedModel.Id);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("模型删除失败", "错误", 
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除模型失败: {ModelId}", selectedModel.Id);
                System.Windows.MessageBox.Show($"删除模型时发生错误：{ex.Message}", "错误", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 执行推理测试
        /// </summary>
        private async void InferenceTestButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike deploy and delete, a missing selection is reported here, since the button
            // could have been left enabled.
            var modelItem = GetSelectedModelItem();
            if (modelItem == null)
            {
                System.Windows.MessageBox.Show("请先选择一个模型", "提示",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Test inference here only targets classic models. For personal artifacts this shows
            // Ollama details instead of running inference.
            if (modelItem.IsPersonalLora)
            {
                InferenceTestResultTextBlock.Text =
                    $"个人路由产物\nOllama：{modelItem.OllamaModelName ?? "（尚未 create 成功）"}\n" +
                    $"引擎：{modelItem.EngineMode ?? "—"}\n路径：{modelItem.Model.ModelFilePath}\n" +
                    "请在对话侧选用对应 Ollama 模型验证；本页试推理面向遗留 ML.NET 分类器。";
                return;
            }

            var selectedModel = modelItem.Model;
            // Trimmed so whitespace-only input counts as empty and is refused.
            var input = InferenceTestInputTextBox.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(input))
            {
                System.Windows.MessageBox.Show("请输入测试文本", "提示", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                // Disabled during inference. The finally block re-enables it based on the
                // selection at that moment.
                InferenceTestButton.IsEnabled = false;
                InferenceTestResultTextBlock.Text = "推理中...";

                // Inference runs only after the availability check passes. Otherwise the user is
                // asked to deploy first.
                var isAvailable = await _modelInferenceService.IsModelAvailableAsync(selectedModel.Id);
                if (!isAvailable)
                {
                    InferenceTestResultTextBlock.Text = "模型未部署，请先点击「部署」";
                    return;
                }

                // The model type is passed in the context under the key "model_type" as its enum
                // name.
                var inferenceRequest = new InferenceRequest
                {
                    ModelId = selectedModel.Id,
                    Input = input,
                    Context = new Dictionary<string, object>
                    {
                        ["model_type"] = selectedModel.ModelType.ToString()
                    }
                };

                var result = await _modelInferenceService.InferAsync(inferenceRequest);
                
                // Confidence is shown with P1 and time in whole milliseconds. For example, 0.87
                // and 12.4 ms show as about 87.0 percent and 12 ms.
                InferenceTestResultTextBlock.Text = result.Success
                    ? $"✅ 置信度 {result.Confidence:P1} · 耗时 {result.ProcessingTime.TotalMilliseconds:F0}ms\n{result.Output}"
                    : $"❌ {result.ErrorMessage}";
            }
            catch (Exception ex)
            {
                // Errors go to the result text block, not a message box, so the test area shows
                // the failure.
                InferenceTestResultTextBlock.Text = $"❌ {ex.Message}";
            }
            finally
            {
                // Re-enable the button only while a model is still selected.
                InferenceTestButton.IsEnabled = RouterModelsListBox.SelectedItem != null;
            }
        }

        /// <summary>
        /// 选择器变化：自动启用/禁用相关按钮
        /// </summary>
        private void RouterModelsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mark the event handled so this list's selection change does not bubble up to the
            // TabControl handler.
            e.Handled = true;

            // All four model buttons follow the selection, so clearing it disables every action
            // that needs a model.
            var item = GetSelectedModelItem();
            var hasSelection = item != null;
            DeployModelButton.IsEnabled = hasSelection;
            DeleteModelButton.IsEnabled = hasSelection;
            RollbackModelButton.IsEnabled = hasSelection;
            InferenceTestButton.IsEnabled = hasSelection;
            if (DeployModelButton != null)
            {
                // Personal LoRA artifacts are "set as intelligent router" through preferences
                // instead of being deployed through the training service, and the button label
                // follows that.
                DeployModelButton.Content = item?.IsPersonalLora == true ? "设为智能路由" : "部署";
            }
        }

        private string BuildTopLabelsText(Dictionary<string, float>? metrics)
        {
            // A null or empty dictionary gives the same placeholder as one without top-ratio keys.
            if (metrics == null || metrics.Count == 0)
            {
                return "暂无";
            }

            var items = new List<string>();
            // Only the metric keys "top1_ratio" to "top3_ratio" are read. Any that are missing are
            // left out.
            for (var i = 1; i <= 3; i++)
            {
                var key = $"top{i}_ratio";
                if (metrics.TryGetValue(key, out var value))
                {
                    // Ratios use P2. For example, top1_ratio 0.5 and top3_ratio 0.125 give "Top1:
                    // 50.00%" and "Top3: 12.50%", with Top2 left out.
                    items.Add($"Top{i}: {value:P2}");
                }
            }

            return items.Count > 0 ? string.Join(Environment.NewLine, items) : "暂无";
        }

        private void RebuildTaskViews()
        {
            // Both views are cleared first, so a task that changed type between loads does not
            // stay in its old view.
            _reflexTasks.Clear();
            _routerTasks.Clear();

            // Sorted newest first by CreatedAt, so both grids list the newest tasks at the top.
            foreach (var task in _trainingTasks.OrderByDescending(t => t.CreatedAt))
            {
                // Tasks follow the same rule as models: reflex wins over router, and a task
                // matching neither is dropped.
                if (IsReflexTask(task))
                {
                    _reflexTasks.Add(task);
                }
                else if (IsRouterTask(task))
                {
                    _routerTasks.Add(task);
                }
            }
        }

        private void RebuildModelViews()
        {
            // Cleared first, so a model removed from _userModels also disappears from both views.
            _reflexModels.Clear();
            _routerModels.Clear();

            // Each model goes into only one view. Reflex is checked first, and a model matching
            // neither the reflex nor the router rule is not shown on either tab.
            foreach (var item in _userModels)
            {
                if (IsReflexModel(item.Model))
                {
                    _reflexModels.Add(item);
                }
                else if (IsRouterModel(item.Model))
                {
                    _routerModels.Add(item);
                }
            }

            // 当前条件反射模型：优先活跃，其次已部署，再按创建时间取最新
            _currentReflexModel = _reflexModels
                .OrderByDescending(m => m.IsActive)
                .ThenByDescending(m => m.IsDeployed)
                .ThenByDescending(m => m.Model.CreatedAt)
                .FirstOrDefault();
        }

        /// <summary>
        /// A task counts as reflex either by type or by a reflex model name, so a mistyped task
        /// with the reflex name still lands on the reflex tab.
        /// </summary>
        private static bool IsReflexTask(TrainingTask task)
            => task.ModelType == ModelType.Reflex
               || RouterModelNaming.IsReflexModelName(task.ModelName);

        /// <summary>
        /// Checked only after the reflex test fails, so a task that passes both tests shows as
        /// reflex.
        /// </summary>
        private static bool IsRouterTask(TrainingTask task)
            => task.ModelType == ModelType.Router
               || RouterModelNaming.IsRouterProductName(task.ModelName);

        /// <summary>
        /// The model rules mirror the task rules, so a model and its task end up on the same tab.
        /// </summary>
        private static bool IsReflexModel(UserTrainedModel model)
            => model.ModelType == ModelType.Reflex
               || RouterModelNaming.IsReflexModelName(model.ModelName);

        private static bool IsRouterModel(UserTrainedModel model)
            => model.ModelType == ModelType.Router
               || RouterModelNaming.IsRouterProductName(model.ModelName);

        private async Task LoadRouterBaseModelOptionsAsync()
        {
            // Prevents overlapping reloads, for example a tab switch arriving while a start or
            // deploy action is already reloading the options.
            if (_loadingBaseModels)
            {
                return;
            }

            // Both flags are cleared in finally, so one failed load does not block later loads or
            // name syncing.
            _loadingBaseModels = true;
            // Set both flags before the options list is cleared and refilled. That refill raises
            // ComboBox SelectionChanged repeatedly, and the flags keep those events from rewriting
            // the display name.
            _suppressRouterNameSync = true;
            try
            {
                // Options are collected in a local list first. The bound collection is replaced
                // only at the end, so the ComboBox never shows half a list.
                var options = new List<BaseModelOption>();
                // Lists each configured tag once even when several configs share an Ollama name,
                // because Add returns false for a tag it has already seen.
                var seenTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Trimmed artifact tags, collected first so downloaded bases that match an
                // artifact can be skipped below.
                var personalTags = new List<string>();

#pragma warning disable CA1416
                if (System.Windows.Application.Current is App app)
                {
                    var personal = app.Services.GetService<IPersonalLoraTrainingService>();
                    if (personal != null)
                    {
                        // The gate message comes from the service and is shown as it is.
                        var gate = await personal.CheckVramGateAsync();
                        RouterVramGateTextBlock.Text = $"VRAM 门禁：{gate.Message}";
                    }

                    IReadOnlyList<PersonalModelArtifact>? artifacts = null;
                    if (personal != null)
                    {
                        artifacts = await personal.ListArtifactsAsync(_currentUserId);
                        foreach (var art in artifacts)
                        {
                            // An artifact's tag is its Ollama name when it has one, otherwise its
                            // artifact name. Blank tags are not collected.
                            var tag = string.IsNullOrWhiteSpace(art.OllamaModelName) ? art.Name : art.OllamaModelName;
                            if (!string.IsNullOrWhiteSpace(tag))
                            {
                                personalTags.Add(tag.Trim());
                            }
                        }
                    }

                    var configService = app.Services.GetService<IModelConfigurationService>();
                    var ollama = app.Services.GetService<WslContainerd.Ollama.IOllamaService>();
                    // Downloaded bases are listed only when both the configuration and the Ollama
                    // service are available.
                    if (configService != null && ollama != null)
                    {
                        // Configs are queried by the "router" tag, and each one is checked again
                        // with HasRouterTag below.
                        var all = await configService.GetModelsByTagsAsync(new List<string> { "router" });
                        // Sorted by name, ignoring case, so the downloaded bases appear in
                        // alphabetical order.
                        foreach (var cfg in all.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            var tag = string.IsNullOrWhiteSpace(cfg.OllamaName) ? cfg.Name : cfg.OllamaName;
                            // Configs without an Ollama name fall back to their name, trimmed
                            // before comparison.
                            tag = tag?.Trim();
                            // seenTags is case-insensitive. Each configured tag is offered at most
                            // once, even when several configs share an Ollama name.
                            if (string.IsNullOrWhiteSpace(tag) || !seenTags.Add(tag))
                            {
                                continue;
                            }

                            // Skip a downloaded base model when a personal artifact already uses
                            // the same Ollama tag. That tag is listed once, as a personal model,
                            // and training from it continues that line instead of starting a new
                            // one.
                            if (personalTags.Any(p => OllamaTagsEquivalent(tag, p)))
                            {
                                continue;
                            }

                            // A config whose own tags lack "router" is skipped, ignoring case.
                            if (!HasRouterTag(cfg.Tags))
                            {
                                continue;
                            }

                            // ConfigureAwait(true) keeps the continuation on the UI thread,
                            // because the rest of this method updates controls.
                            var downloaded = await ollama.IsModelDownloadedAsync(tag).ConfigureAwait(true);
                            // Only models that are actually downloaded are offered. Configured
                            // models that are missing locally are skipped.
                            if (!downloaded)
                            {
                                continue;
                            }

                            // A blank config name gives a null Title, and the option is marked as
                            // downloaded.
                            options.Add(new BaseModelOption
                            {
                                Tag = tag,
                                Title = string.IsNullOrWhiteSpace(cfg.Name) ? null : cfg.Name,
                                Source = "已下载"
                            });
                        }
                    }

                    // Every artifact is added after the downloaded bases, tagged as a historical
                    // personal model and carrying its ArtifactId.
                    if (personal != null && artifacts != null)
                    {
                        foreach (var art in artifacts)
                        {
                            var tag = string.IsNullOrWhiteSpace(art.OllamaModelName) ? art.Name : art.OllamaModelName;
                            options.Add(new BaseModelOption
                            {
                                Tag = tag,
                                Title = string.IsNullOrWhiteSpace(art.Name) ? null : art.Name,
                                Source = "历史个人模型",
                                ArtifactId = art.Id
                            });
                        }
                    }

                    if (personal != null)
                    {
                        // The selection from before this reload decides which pending-sample count
                        // is shown.
                        var selected = RouterBaseModelComboBox.SelectedItem as BaseModelOption;
                        // The pending-sample count depends on the mode. With a personal artifact
                        // selected, only new samples count (incremental training). Otherwise all
                        // eligible samples count (a new line).
                        var continueMode = selected?.IsPersonalArtifact == true;
                        // The count shown matches the mode the current selection would train in.
                        var pending = await personal.CountPendingSamplesAsync(_currentUserId, continueMode);
                        RouterPendingSamplesTextBlock.Text = continueMode
                            ? $"待训样本（增量新增）：{pending}"
                            : $"可训样本（全量开新线）：{pending}";
                        // Refreshing the jobs here also refreshes the busy state, the polling
                        // interval and the progress text.
                        await RefreshPersonalJobsAsync(personal);
                    }
                }
#pragma warning restore CA1416

                // Null-checked so the method can run before the hint element exists.
                if (RouterBaseModelHintText != null)
                {
                    RouterBaseModelHintText.Text = options.Count == 0
                        ? "没有可训练的智能路由基座。请先在模型管理下载带「智能路由」标签的模型。"
                        : "可选：已下载的智能路由模型，以及个人训练产物（继续进化）。";
                }

                // Kept before clearing, because the clear below removes the selected item.
                var previous = RouterBaseModelComboBox.SelectedItem as BaseModelOption;
                // Clearing and refilling raises SelectionChanged. The handler ignores those events
                // while the flags set above are true.
                _baseModelOptions.Clear();
                foreach (var o in options)
                {
                    _baseModelOptions.Add(o);
                }

                // Try to reselect what was selected before the reload. An artifact matches on
                // ArtifactId; a downloaded base matches on its tag. A downloaded tag can also
                // match an artifact with an equivalent tag, so a base that was just trained into a
                // personal artifact stays selected. If nothing matches, the first option is
                // selected.
                var selectedIndex = 0;
                if (previous != null)
                {
                    for (var i = 0; i < _baseModelOptions.Count; i++)
                    {
                        var o = _baseModelOptions[i];
                        if (previous.ArtifactId.HasValue && o.ArtifactId.HasValue
                            && o.ArtifactId.Value == previous.ArtifactId.Value)
                        {
                            selectedIndex = i;
                            break;
                        }

                        if (!previous.ArtifactId.HasValue && !o.ArtifactId.HasValue
                            && string.Equals(o.Tag, previous.Tag, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedIndex = i;
                            break;
                        }

                        if (!previous.ArtifactId.HasValue && o.ArtifactId.HasValue
                            && OllamaTagsEquivalent(o.Tag, previous.Tag))
                        {
                            selectedIndex = i;
                            break;
                        }
                    }
                }

                // With no options the selection index is -1, and the start button below is
                // disabled.
                RouterBaseModelComboBox.SelectedIndex = _baseModelOptions.Count == 0 ? -1 : selectedIndex;
                // The start button is enabled only when at least one option exists.
                if (StartRouterTrainingButton != null)
                {
                    StartRouterTrainingButton.IsEnabled = _baseModelOptions.Count > 0;
                }

                // The display name is forced from the base only while the user has not customised
                // it, meaning it is empty or still starts with the default
                // "Sydario-intelligent-router" prefix.
                SyncRouterDisplayNameFromBaseSelection(force: string.IsNullOrWhiteSpace(RouterDisplayNameTextBox.Text)
                                                            || RouterDisplayNameTextBox.Text.StartsWith(
                                                                "Sydario-intelligent-router",
                                                                StringComparison.OrdinalIgnoreCase));
                // The preview is recomputed after the name sync, because it depends on both the
                // selected option and the display name.
                UpdateRouterProductNamePreview();
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning only. The ComboBox keeps its previous options.
                _logger.LogWarning("加载路由基座选项失败: {Error}", ex.Message);
            }
            finally
            {
                _suppressRouterNameSync = false;
                _loadingBaseModels = false;
            }
        }

        /// <summary>
        /// A null tag list counts as having no router tag.
        /// </summary>
        private static bool HasRouterTag(IEnumerable<string>? tags)
        {
            if (tags == null)
            {
                return false;
            }

            return tags.Any(t => string.Equals(t, "router", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 比较 Ollama 模型标识（支持 Name:latest 与配置里的短名，避免误判为「全新基座」）。
        /// </summary>
        private static bool OllamaTagsEquivalent(string? a, string? b)
        {
            // A null or blank tag never counts as equivalent, not even to another blank tag.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }

            // Tags are compared after trimming and ignoring case. "qwen:latest" and "qwen" count
            // as equal, and so do "qwen" and "qwen:7b" through the prefix rule. Two different
            // explicit tags such as "qwen:7b" and "qwen:14b" do not match.
            a = a.Trim();
            b = b.Trim();
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Removes a trailing ":latest", ignoring case. For example, "qwen:LATEST" becomes
            // "qwen", while "qwen:7b" is left unchanged.
            static string StripLatest(string name)
            {
                const string suffix = ":latest";
                return name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                    ? name[..^suffix.Length]
                    : name;
            }

            // "Qwen:latest" against "qwen:7b" fails here, since "qwen" and "qwen:7b" differ.
            if (string.Equals(StripLatest(a), StripLatest(b), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Both prefix tests also fail for that pair, so "Qwen:latest" and "qwen:7b" are not
            // equivalent.
            if (a.StartsWith(b + ":", StringComparison.OrdinalIgnoreCase)) return true;
            if (b.StartsWith(a + ":", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private async Task RefreshPersonalJobsAsync(IPersonalLoraTrainingService personal)
        {
            // Exceptions are not caught here. They go to the caller.
            var jobs = await personal.ListJobsAsync(_currentUserId);

            // Classic router tasks placed here by RebuildTaskViews are replaced, so the router
            // grid shows personal jobs only.
            _routerTasks.Clear();
            // Becomes true if any job is pending, running or in an unknown status. It drives the
            // busy UI and the polling below.
            var anyActive = false;
            foreach (var job in jobs)
            {
                // Job status strings are matched by exact, case-sensitive value. Any unknown
                // status is shown as Pending, which also counts as active below.
                var status = job.Status switch
                {
                    "completed" => TrainingTaskStatus.Completed,
                    "failed" => TrainingTaskStatus.Failed,
                    "running" => TrainingTaskStatus.Training,
                    "pending" => TrainingTaskStatus.Pending,
                    _ => TrainingTaskStatus.Pending
                };
                if (status is TrainingTaskStatus.Pending or TrainingTaskStatus.Training)
                {
                    anyActive = true;
                }
                var phase = MapPersonalJobPhase(job.Status, job.ProgressPct, job.EngineMode);
                // The id shown is the first 8 hex digits of the job's Guid. Times are converted to
                // local time.
                _routerTasks.Add(new TrainingTask
                {
                    Id = job.Id.ToString("N")[..8],
                    ModelName = job.ProductName,
                    ModelType = ModelType.Router,
                    Status = status,
                    CreatedAt = job.CreatedAt.ToLocalTime(),
                    StartedAt = job.StartedAt?.ToLocalTime(),
                    CompletedAt = job.CompletedAt?.ToLocalTime(),
                    Progress = new TrainingProgress
                    {
                        ProgressPercentage = Math.Clamp(job.ProgressPct, 0f, 100f),
                        CurrentPhase = phase
                    },
                    Result = job.Status == "completed"
                        ? new TrainingResult
                        {
                            FinalAccuracy = 0f,
                            ModelFilePath = job.LocalPath ?? job.OllamaModelName ?? string.Empty
                        }
                        : null,
                    ErrorMessage = string.IsNullOrWhiteSpace(job.ErrorMessage)
                        ? (string.IsNullOrWhiteSpace(job.EngineMode) ? null : $"引擎: {job.EngineMode}")
                        : job.ErrorMessage
                });
            }

            RouterTasksEmptyHint.Visibility = _routerTasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The jobs list is passed as well, so the progress text can pick the active job or the
            // most recent one.
            UpdateRouterTrainingBusyUi(anyActive, jobs);
        }

        private static TrainingPhase MapPersonalJobPhase(string status, float progressPct, string? engineMode)
        {
            // Status here is compared ignoring case, unlike the exact switch in
            // RefreshPersonalJobsAsync.
            if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                // Because these checks ignore case, "Failed" maps to the Failed phase here even
                // though the status switch in RefreshPersonalJobsAsync shows it as Pending.
                return TrainingPhase.Failed;
            }
            if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase))
            {
                return TrainingPhase.Completed;
            }
            // A pending job is mapped to the Failed phase.
            if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase))
            {
                return TrainingPhase.Failed;
            }

            // A running job's phase comes from its percentage. For example, 10 maps to
            // DataPreparation, 40 to ModelTraining, 70 to Evaluation, and 85 or more to
            // ModelSaving.
            return progressPct switch
            {
                < 15 => TrainingPhase.DataPreparation,
                < 60 => TrainingPhase.ModelTraining,
                < 85 => TrainingPhase.Evaluation,
                _ => TrainingPhase.ModelSaving
            };
        }

        /// <summary>
        /// 有 running/pending 任务时轮询更快；列表里有进度时在界面上标出训练进度。
        /// </summary>
        private void UpdateRouterTrainingBusyUi(
            bool anyActive,
            IReadOnlyList<Sydario.ModelTraining.Personal.PersonalTrainingJob> jobs)
        {
            // A new personal training job cannot be started while another one is pending or
            // running.
            StartRouterTrainingButton.IsEnabled = !anyActive;
            if (anyActive)
            {
                // While any personal job is pending or running, polling is forced to every 3
                // seconds and the timer is started even if auto-refresh is unchecked. This keeps
                // the progress display moving during a job.
                _autoRefreshTimer.Interval = TimeSpan.FromSeconds(3);
                // If the timer is not running, it is started with the 3-second interval set just
                // above.
                if (!_autoRefreshTimer.IsEnabled)
                {
                    _autoRefreshTimer.Start();
                }
            }
            else
            {
                // Once no job is active, an enabled auto-refresh goes back to the interval the
                // user entered. Otherwise the timer that was started just for polling is stopped.
                if (AutoRefreshCheckBox?.IsChecked == true)
                {
                    // The box is read again here. Text that does not parse, or 0 or less, falls
                    // back to the stored interval. Other values are used as typed, without the 5
                    // to 3600 clamp.
                    if (int.TryParse(AutoRefreshIntervalTextBox?.Text, out var sec) && sec > 0)
                        _autoRefreshTimer.Interval = TimeSpan.FromSeconds(sec);
                    else
                        _autoRefreshTimer.Interval = TimeSpan.FromSeconds(_autoRefreshIntervalSeconds);
                }
                else if (_autoRefreshTimer.IsEnabled)
                {
                    _autoRefreshTimer.Stop();
                }
            }

            // Null-checked so the method can run before this element exists. Timer and button
            // state are already updated above.
            if (RouterTrainingProgressTextBlock == null)
            {
                return;
            }

            if (!anyActive)
            {
                // Show the most recent job, ordered by completion time, or by creation time when
                // it has not completed.
                var last = jobs
                    .OrderByDescending(j => j.CompletedAt ?? j.CreatedAt)
                    .FirstOrDefault();
                // Exact "completed" and "failed" values pick a message. Any other status, or no
                // jobs at all, gives the idle text.
                RouterTrainingProgressTextBlock.Text = last?.Status == "completed"
                    ? $"最近完成：{last.ProductName}（{last.EngineMode ?? "—"} · 100%）"
                    : last?.Status == "failed"
                        ? $"最近失败：{last.ProductName} — {last.ErrorMessage}"
                        : "无进行中的路由训练任务";
                // The status bar is reset only when it is still showing personal-training text, so
                // messages from other actions are not wiped.
                if (StatusTextBlock.Text?.Contains("个人路由训练", StringComparison.OrdinalIgnoreCase) == true)
                {
                    StatusTextBlock.Text = "就绪";
                }
                return;
            }

            // The first running or pending job in the order the service returned is the one shown.
            var active = jobs.FirstOrDefault(j => j.Status == "running" || j.Status == "pending");
            // Null when the active flag came only from an unknown status, because this lookup
            // matches just "running" and "pending". The text then stays as it was.
            if (active == null)
            {
                return;
            }

            var phase = active.Status == "pending" ? "排队中" : "训练中";
            var reason = string.IsNullOrWhiteSpace(active.ErrorMessage)
                ? (string.IsNullOrWhiteSpace(active.EngineMode) ? "" : $" · {active.EngineMode}")
                : $" · {active.ErrorMessage}";
            // Progress is shown with F0, so 42.6 shows as 43. Either the error message or the
            // engine mode is appended.
            RouterTrainingProgressTextBlock.Text =
                $"{phase}：{active.ProductName} · {active.ProgressPct:F0}%{reason}";
            // The status bar copies the progress line, so it stays visible from the other tabs.
            StatusTextBlock.Text = RouterTrainingProgressTextBlock.Text;
        }

        private void TrainingTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the ComboBoxes, ListBoxes and DataGrids inside the
            // tabs. Only events raised by the TabControl itself count as a tab switch.
            if (!IsLoaded || e.Source != sender)
            {
                return;
            }

            // Index 1 is the second tab. Switching to any other tab only records the index.
            var index = TrainingTabs.SelectedIndex;
            if (index == _lastTrainingTabIndex)
            {
                return;
            }

            _lastTrainingTabIndex = index;

            // 切到路由训练 tab 时按需刷新基座列表
            if (index == 1)
            {
                // Fire-and-forget. The method catches its own errors, and its re-entry flag drops
                // a call that overlaps a running load.
                _ = LoadRouterBaseModelOptionsAsync();
            }
        }

        private void RouterBaseModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mark the event handled so the base-model selection does not reach the TabControl
            // handler.
            e.Handled = true;
            // Selection changes caused by reloading the options list must not overwrite the
            // display name the user typed.
            if (_suppressRouterNameSync || _loadingBaseModels)
            {
                return;
            }

            // A base chosen by the user always replaces the display name, even a custom one.
            SyncRouterDisplayNameFromBaseSelection(force: true);
            UpdateRouterProductNamePreview();
        }

        private void RouterDisplayNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Also fires when code sets the display name, so the preview follows programmatic
            // changes too.
            UpdateRouterProductNamePreview();
        }

        private void SyncRouterDisplayNameFromBaseSelection(bool force)
        {
            // With no option selected the name is left alone.
            var selected = RouterBaseModelComboBox.SelectedItem as BaseModelOption;
            if (selected == null)
            {
                return;
            }

            // A non-forced sync keeps any non-empty name that does not start with the default
            // prefix.
            if (!force
                && !string.IsNullOrWhiteSpace(RouterDisplayNameTextBox.Text)
                && !RouterDisplayNameTextBox.Text.StartsWith(
                    "Sydario-intelligent-router",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _suppressRouterNameSync = true;
            try
            {
                // A personal artifact gives the root name of its evolution line. A downloaded base
                // gives a display name built from its tag.
                RouterDisplayNameTextBox.Text = selected.IsPersonalArtifact
                    ? RouterModelNaming.GetEvolutionRoot(selected.Tag)
                    : RouterModelNaming.BuildDisplayName(selected.Tag);
            }
            finally
            {
                // Cleared even when the caller was LoadRouterBaseModelOptionsAsync.
                // _loadingBaseModels stays true until that method ends, so the ComboBox handler is
                // still held back.
                _suppressRouterNameSync = false;
            }
        }

        private void UpdateRouterProductNamePreview()
        {
            // Null-checked so the method can run while the window is still being built.
            if (RouterProductNamePreviewTextBlock == null || RouterDisplayNameTextBox == null)
            {
                return;
            }

            // The names in use are gathered from router models, router tasks and personal-artifact
            // options. They are used for the continue-name suffix and the per-day sequence number,
            // so a new product name does not reuse one of them.
            var existing = _routerModels.Select(m => m.ModelName)
                .Concat(_routerTasks.Select(t => t.ModelName))
                .Concat(_baseModelOptions.Where(o => o.IsPersonalArtifact).Select(o => o.Tag));

            // The current selection decides which naming rule applies. With no selection, the
            // display-name rule is used.
            var selected = RouterBaseModelComboBox.SelectedItem as BaseModelOption;
            // Continuing from a personal artifact derives the product name from the artifact's
            // tag, and the display name box is ignored.
            if (selected != null && selected.IsPersonalArtifact)
            {
                RouterProductNamePreviewTextBlock.Text =
                    RouterModelNaming.BuildContinueProductName(selected.Tag, existing);
                return;
            }

            // An empty box uses the display name built from "base" as the name to number.
            var displayName = string.IsNullOrWhiteSpace(RouterDisplayNameTextBox.Text)
                ? RouterModelNaming.BuildDisplayName("base")
                : RouterDisplayNameTextBox.Text.Trim();
            // The sequence number is per display name and per calendar day, using the local date.
            var seq = RouterModelNaming.NextSequenceForDate(existing, displayName, DateTime.Now);
            // The current local time is used both to find the sequence and to build the name, so
            // both use the same calendar day.
            RouterProductNamePreviewTextBlock.Text = RouterModelNaming.BuildProductName(displayName, DateTime.Now, seq);
        }

        private async void StartRouterTrainingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var baseOption = RouterBaseModelComboBox.SelectedItem as BaseModelOption;
                if (baseOption == null)
                {
                    System.Windows.MessageBox.Show("请选择智能路由基座模型（已下载且带「智能路由」标签，或个人训练产物）。", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                if (System.Windows.Application.Current is not App app)
                {
                    System.Windows.MessageBox.Show("应用服务未就绪", "错误",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                var personal = app.Services.GetService<IPersonalLoraTrainingService>();
                if (personal == null)
                {
                    System.Windows.MessageBox.Show("个人路由训练服务未注册", "错误",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Recompute the preview right before reading it, so the product name sent with the
                // job matches what was just calculated.
                UpdateRouterProductNamePreview();
                // The product name is taken from the preview text, so what the user saw in the
                // preview is what gets sent.
                var productName = RouterProductNamePreviewTextBlock.Text;

                // Text that does not parse falls back to the same defaults the boxes are filled
                // with at startup: 3 epochs, learning rate 2e-4, batch size 4.
                if (!int.TryParse(RouterMaxEpochsTextBox.Text, out var epochs)) epochs = 3;
                // TryParse uses the current culture. Where the decimal separator is a comma,
                // "0.0002" may not parse and 2e-4 is used instead.
                if (!float.TryParse(RouterLearningRateTextBox.Text, out var lr)) lr = 2e-4f;
                if (!int.TryParse(RouterBatchSizeTextBox.Text, out var batch)) batch = 4;

                // Choosing a personal artifact means incremental training from that artifact. A
                // downloaded base starts a new line.
                var isIncremental = baseOption.IsPersonalArtifact;
                var modeHint = isIncremental
                    ? "将以所选个人模型为起点做增量训练（新增样本 + 历史回放）。\n"
                    : "将以官方/已下载基座开新训练线（使用全部合格样本）。\n";

                var confirm = System.Windows.MessageBox.Show(
                    $"{modeHint}基座：{baseOption.Tag}\n产物：{productName}\n\n是否开始？",
                    "确认路由模型训练",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                if (confirm != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }

                // Disabled before the request. It stays disabled on success until polling finds no
                // active job.
                StartRouterTrainingButton.IsEnabled = false;
                StatusTextBlock.Text = "正在创建个人路由训练任务…";

                var request = new PersonalTrainingJobRequest
                {
                    UserId = _currentUserId,
                    BaseModelTag = baseOption.Tag,
                    ParentArtifactId = baseOption.ArtifactId,
                    ContinueFromParent = isIncremental,
                    DisplayName = RouterDisplayNameTextBox.Text.Trim(),
                    ProductName = productName,
                    Purpose = RouterPurposeTextBox.Text.Trim(),
                    MaxEpochs = epochs,
                    LearningRate = lr,
                    BatchSize = batch,
                    ReplayRatio = 0.15f
                };

                // Returns the job with its sample counts, which the message below reports. A
                // failure throws into the catch.
                var job = await personal.StartTrainingAsync(request);

                System.Windows.MessageBox.Show(
                    $"训练任务已创建并在后台运行。\n任务：{job.Id}\n新增/全量样本：{job.TrainSampleCount} · 回放：{job.ReplaySampleCount}\n\n" +
                    "完成后将写入消费标记，并可在「我的路由模型」/ Ollama 中查看产物。\n若本机无 LoRA Python 依赖，将自动使用 bootstrap（Modelfile 个性化）。",
                    "已启动",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                StatusTextBlock.Text = "个人路由训练进行中…";
                if (RouterTrainingProgressTextBlock != null)
                {
                    RouterTrainingProgressTextBlock.Text = $"训练中：{job.ProductName} · 0%";
                }

                // Polling starts before the reloads below. Those reloads then find the job and
                // keep the 3-second interval.
                StartPersonalJobPolling();
                // The base options are reloaded so the pending-sample count and the busy state
                // reflect the new job.
                await LoadRouterBaseModelOptionsAsync();
                await RefreshPersonalJobsAsync(personal);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "路由模型训练启动失败");
                System.Windows.MessageBox.Show($"启动失败：{ex.Message}", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                StatusTextBlock.Text = "就绪";
                // The button is re-enabled only on failure. On success it stays disabled until
                // polling sees that no job is active.
                StartRouterTrainingButton.IsEnabled = true;
            }
        }

        private void StartPersonalJobPolling()
        {
            // If the timer is already running, its interval is left alone here. The
            // RefreshPersonalJobsAsync call that follows switches it to 3 seconds once it sees the
            // active job.
            if (_autoRefreshTimer.IsEnabled)
            {
                return;
            }

            // The timer is started with a 3-second interval even when auto-refresh is unchecked.
            // UpdateRouterTrainingBusyUi stops it once no job is active.
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(3);
            _autoRefreshTimer.Start();
        }

        private async void ExportTrajectoriesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (System.Windows.Application.Current is not App app)
                {
                    return;
                }

                var personal = app.Services.GetService<IPersonalLoraTrainingService>();
                if (personal == null)
                {
                    System.Windows.MessageBox.Show("训练服务未就绪", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                StatusTextBlock.Text = "正在导出轨迹 JSONL…";
                // Returns the file path and the record counts, split by positive and negative
                // feedback.
                var export = await personal.ExportTrajectoriesAsync(_currentUserId);
                System.Windows.MessageBox.Show(
                    $"导出完成\n条数：{export.RecordCount}（👍 {export.CorrectCount} / 👎 {export.IncorrectCount}）\n\n{export.FilePath}",
                    "轨迹导出",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                // No finally block here, so on failure the status bar keeps the export-in-progress
                // text.
                StatusTextBlock.Text = "轨迹导出完成";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"导出失败：{ex.Message}", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private async void DeployReflexButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the reflex model chosen in RebuildModelViews, not a list selection.
            var model = GetCurrentReflexModel();
            if (model == null)
            {
                System.Windows.MessageBox.Show("当前没有可部署的条件反射模型。", "提示",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                StatusTextBlock.Text = "正在部署条件反射模型...";
                // Deploys through the training service, the same call the router tab uses for
                // classic models.
                await _modelTrainingService.DeployTrainedModelAsync(model.Id);
                await LoadUserModelsAsync();
                UpdateStatistics();
                // The reload comes first, so the current-reflex text already shows the new
                // deployment when this message appears.
                StatusTextBlock.Text = "条件反射模型已部署";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "部署条件反射模型失败");
                System.Windows.MessageBox.Show($"部署失败：{ex.Message}", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                StatusTextBlock.Text = "就绪";
            }
        }

        private async void UndeployReflexButton_Click(object sender, RoutedEventArgs e)
        {
            var model = GetCurrentReflexModel();
            if (model == null)
            {
                return;
            }

            try
            {
                // Undeploys through the inference service, while deploying goes through the
                // training service.
                await _modelInferenceService.UndeployModelAsync(model.Id);
                await LoadUserModelsAsync();
                UpdateStatistics();
                StatusTextBlock.Text = "条件反射模型已卸载";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"卸载失败：{ex.Message}", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private async void TestReflexButton_Click(object sender, RoutedEventArgs e)
        {
            var model = GetCurrentReflexModel();
            if (model == null)
            {
                System.Windows.MessageBox.Show("请先训练并部署条件反射模型。", "提示",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                // Checked inside the try, so an unexpected error still ends up in the result text
                // block.
                var input = ReflexInferenceInputTextBox.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(input))
                {
                    System.Windows.MessageBox.Show("请输入试推理文本。", "提示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                // The model must be available to the inference service. Otherwise the user is
                // asked to deploy first.
                if (!await _modelInferenceService.IsModelAvailableAsync(model.Id))
                {
                    ReflexInferenceResultTextBlock.Text = "模型未部署，请先点击「部署」";
                    return;
                }

                // Sent with the same request shape as the router-tab test, including the
                // model_type context key.
                var result = await _modelInferenceService.InferAsync(new InferenceRequest
                {
                    ModelId = model.Id,
                    Input = input,
                    Context = new Dictionary<string, object>
                    {
                        ["model_type"] = model.ModelType.ToString()
                    }
                });

                // Confidence is shown with P1, followed by the output. A failure shows the
                // service's error message.
                ReflexInferenceResultTextBlock.Text = result.Success
                    ? $"置信度 {result.Confidence:P1} · {result.Output}"
                    : $"失败：{result.ErrorMessage}";
            }
            catch (Exception ex)
            {
                ReflexInferenceResultTextBlock.Text = $"试推理失败：{ex.Message}";
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stop the timer so ticks do not keep refreshing after the window is closed.
            if (_autoRefreshTimer.IsEnabled)
            {
                _autoRefreshTimer.Stop();
            }

            // The timer is stopped before logging, so a queued tick that comes in afterwards finds
            // it already stopped.
            _logger.LogInformation("模型训练管理窗口已关闭");
            // The base call runs last, so the window raises its Closed event after this cleanup.
            base.OnClosed(e);
        }

        private int GetManualTrainingMinSamples()
        {
            if (System.Windows.Application.Current is App app)
            {
                // Read on every call, so a later change to the registered options is picked up by
                // the next check.
                var options = app.Services.GetService<AutoTrainingOptions>();
                if (options != null)
                {
                    return options.ManualTrainingMinSamples;
                }
            }

            // The default minimum when AutoTrainingOptions is not registered.
            return 4;
        }
    }
}
