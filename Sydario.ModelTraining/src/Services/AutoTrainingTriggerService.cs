/*
 * Decides whether a user's routing feedback is enough to train the reflex model, and starts
 * training. CheckAndTriggerAutoTrainingAsync runs in order: the sample gate, then the cooldown
 * against the newest completed, running or queued task. It then creates a task from correct
 * feedback and launches training without awaiting it. GetTrainingReadinessAsync computes the same
 * gates as a status object for display and creates nothing. The manual path uses the readiness
 * count as a pre-check and then triggers with its own gate. Both public methods catch all errors
 * and report them as false or a failed status instead of throwing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.ModelTraining.API;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 自动训练辅助服务（门槛 100 条去重组合）
/// </summary>
public class AutoTrainingTriggerService
{
    private readonly TrainingPersistenceService _persistenceService;
    private readonly RoutingTrainingDataService _trainingDataService;
    private readonly IModelTrainingService _modelTrainingService;
    /// <summary>
    /// Optional: when it is null, triggers are not recorded and readiness results carry no
    /// background status fields.
    /// </summary>
    private readonly AutoTrainingRuntimeStatus? _runtimeStatus;
    private readonly IWslContainerdLogger _logger;

    /// <summary>
    /// Default sample gate for automatic triggers and for readiness reporting;
    /// CheckAndTriggerAutoTrainingAsync callers may override it per call.
    /// </summary>
    private readonly int _minSamples;
    private readonly int _manualMinSamples;
    /// <summary>
    /// Cooldown measured from the CreatedAt of the newest task that is completed, training or
    /// queued.
    /// </summary>
    private readonly int _trainingCooldownDays;

    public AutoTrainingTriggerService(
        TrainingPersistenceService persistenceService,
        RoutingTrainingDataService trainingDataService,
        IModelTrainingService modelTrainingService,
        IWslContainerdLogger logger,
        int minSamples = 100,
        int trainingCooldownDays = 7,
        int manualMinSamples = 4,
        AutoTrainingRuntimeStatus? runtimeStatus = null)
    {
        _persistenceService = persistenceService ?? throw new ArgumentNullException(nameof(persistenceService));
        _trainingDataService = trainingDataService ?? throw new ArgumentNullException(nameof(trainingDataService));
        _modelTrainingService = modelTrainingService ?? throw new ArgumentNullException(nameof(modelTrainingService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _minSamples = minSamples;
        _manualMinSamples = manualMinSamples;
        _trainingCooldownDays = trainingCooldownDays;
        _runtimeStatus = runtimeStatus;
    }

    public async Task<bool> CheckAndTriggerAutoTrainingAsync(
        string userId,
        CancellationToken cancellationToken = default,
        bool ignoreCooldown = false,
        string triggerSource = "background",
        int? minSamples = null)
    {
        // An explicit minSamples changes only this call's gate; the cooldown stays the instance
        // value.
        var requiredSamples = minSamples ?? _minSamples;
        try
        {
            _logger.LogInformation("检查自动训练触发条件: 用户={UserId}, 最少样本={MinSamples}, 冷却天数={CooldownDays}",
                userId, requiredSamples, _trainingCooldownDays);

            // The data check runs first, so a user without enough feedback never loads their task
            // list.
            if (!await _trainingDataService.HasEnoughFeedbackForTrainingAsync(userId, requiredSamples, cancellationToken))
            {
                _logger.LogDebug("反馈数据不足，跳过自动训练: 用户={UserId}", userId);
                return false;
            }

            if (!ignoreCooldown)
            {
                var tasks = await _persistenceService.GetUserTrainingTasksAsync(userId, cancellationToken);
                // Tasks in any other status, such as failed ones, are ignored, so they do not
                // start a cooldown.
                var recentTask = tasks
                    .Where(t => t.Status == TrainingTaskStatus.Completed
                                || t.Status == TrainingTaskStatus.Training
                                || t.Status == TrainingTaskStatus.Queued)
                    .OrderByDescending(t => t.CreatedAt)
                    .FirstOrDefault();

                if (recentTask != null)
                {
                    var daysSinceLastTraining = (DateTime.UtcNow - recentTask.CreatedAt).TotalDays;
                    // Fractional days count: with a 7-day cooldown, a task created 6.9 days ago
                    // still blocks, and the log shows 6 days after truncation.
                    if (daysSinceLastTraining < _trainingCooldownDays)
                    {
                        _logger.LogInformation("在冷却期内，跳过自动训练: 用户={UserId}, 距离上次训练={Days}天",
                            userId, (int)daysSinceLastTraining);
                        return false;
                    }
                }
            }

            // Only feedback marked correct is used, and the same sample gate is passed on; a null
            // result means the task could not be created and is reported as false.
            var task = await _trainingDataService.CreateTrainingTaskFromFeedbackAsync(
                userId,
                "Sydario-reflex",
                ModelType.QuickResponse,
                onlyCorrectFeedback: true,
                minSamples: requiredSamples,
                cancellationToken);

            if (task == null)
            {
                _logger.LogWarning("训练任务创建失败: 用户={UserId}", userId);
                return false;
            }

            // Recorded once a task exists but before training is known to start, so a failed start
            // still shows as the last trigger.
            _runtimeStatus?.RecordTrigger(triggerSource);

            // Fire-and-forget: the method returns true as soon as the task exists, and the outcome
            // of starting training is only logged. The caller's token only stops the delegate from
            // being scheduled, while training itself gets CancellationToken.None so it outlives
            // the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    _logger.LogInformation("自动启动训练任务: 任务ID={TaskId}, 来源={Source}", task.Id, triggerSource);
                    if (await _modelTrainingService.StartTrainingAsync(
                            task.Id,
                            progress =>
                            {
                                _logger.LogDebug("训练进度更新: 任务ID={TaskId}, 阶段={Phase}, 进度={Progress}%",
                                    task.Id, progress.CurrentPhase, progress.ProgressPercentage);
                            },
                            CancellationToken.None))
                    {
                        _logger.LogInformation("自动训练任务已启动: 任务ID={TaskId}", task.Id);
                    }
                    else
                    {
                        _logger.LogWarning("自动训练任务启动失败: 任务ID={TaskId}", task.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "自动启动训练任务异常: 任务ID={TaskId}", task.Id);
                }
            }, cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation of the awaited checks, is logged and returned as
            // false, the same result as an unmet condition.
            _logger.LogError(ex, "检查并触发自动训练失败: 用户={UserId}", userId);
            return false;
        }
    }

    public async Task<AutoTrainingStatus> GetTrainingReadinessAsync(
        string userId,
        CancellationToken cancellationToken = default,
        bool light = false)
    {
        try
        {
            var stats = await _persistenceService.GetRoutingFeedbackStatsAsync(userId, cancellationToken);
            // Light mode counts correct feedback directly. Full mode prepares the training package
            // from feedback and counts the samples it actually yields, which may differ from the
            // correct count. A null sample array counts as 0.
            var usable = light
                ? stats.CorrectCount
                : (await _trainingDataService.PrepareTrainingPackageFromFeedbackAsync(
                    userId,
                    true,
                    10000,
                    cancellationToken)).TrainingData.Samples?.Length ?? 0;

            // Progress compares usable samples with the instance gate and is capped at 100: 40 of
            // 100 gives 40, 250 gives 100, and a gate of 0 gives 0 instead of dividing by zero.
            // RequiredSamples is always the instance gate, even on the manual path.
            var status = new AutoTrainingStatus
            {
                TotalFeedbackCount = stats.TotalCount,
                CorrectFeedbackCount = stats.CorrectCount,
                IncorrectFeedbackCount = stats.IncorrectCount,
                UsableSampleCount = usable,
                RequiredSamples = _minSamples,
                CooldownDays = _trainingCooldownDays,
                LastFeedbackAt = stats.LastFeedbackAt,
                ProgressPercent = _minSamples > 0
                    ? Math.Min(100, usable * 100f / _minSamples)
                    : 0
            };

            if (_runtimeStatus != null)
            {
                var snap = _runtimeStatus.GetSnapshot();
                status.BackgroundStatusLine = snap.FormatBackgroundLine();
                status.LastBackgroundCheckAt = snap.LastBackgroundCheckAt;
                status.LastBackgroundTriggerAt = snap.LastBackgroundTriggerAt;
                status.LastFeedbackTriggerAt = snap.LastFeedbackTriggerAt;
                status.LastManualTriggerAt = snap.LastManualTriggerAt;
            }

            // Samples are checked before the cooldown, so when both fail, the reason names the
            // samples. For example, 120 correct but 80 usable gives the hint about distinct input
            // or decision combinations, while 60 correct and 60 usable gives the plain shortage
            // text.
            if (usable < _minSamples)
            {
                status.CanTrigger = false;
                status.Reason = stats.CorrectCount >= _minSamples && usable < _minSamples
                    ? $"可训练样本不足（{usable}/{_minSamples}，需不同输入或决策组合）"
                    : $"可训练样本不足（{usable}/{_minSamples}）";
                return status;
            }

            var tasks = await _persistenceService.GetUserTrainingTasksAsync(userId, cancellationToken);
            var recentTask = tasks
                .Where(t => t.Status == TrainingTaskStatus.Completed
                            || t.Status == TrainingTaskStatus.Training
                            || t.Status == TrainingTaskStatus.Queued)
                .OrderByDescending(t => t.CreatedAt)
                .FirstOrDefault();

            if (recentTask != null)
            {
                status.LastTrainingDate = recentTask.CreatedAt;
                var daysSince = (DateTime.UtcNow - recentTask.CreatedAt).TotalDays;
                // Only whole elapsed days are subtracted: with a 7-day cooldown, 2.6 days since
                // the last task gives 5 remaining, and 6.5 days gives 1.
                status.CooldownRemainingDays = Math.Max(0, _trainingCooldownDays - (int)daysSince);
                // The last date and remaining days are filled in even after the cooldown has
                // passed, so a ready status still shows the last training.
                if (daysSince < _trainingCooldownDays)
                {
                    status.CanTrigger = false;
                    status.Reason = $"冷却期中，还需 {status.CooldownRemainingDays} 天";
                    return status;
                }
            }

            status.CanTrigger = true;
            status.Reason = "满足自动训练条件";
            return status;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查自动训练状态失败: 用户={UserId}", userId);
            // The failure status leaves every count at zero, so progress and sample counts read as
            // empty rather than as the real state.
            return new AutoTrainingStatus
            {
                CanTrigger = false,
                Reason = "检查失败: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Always runs in full mode, so each call prepares the training package.
    /// </summary>
    public Task<AutoTrainingStatus> CheckAutoTrainingStatusAsync(string userId, CancellationToken cancellationToken = default)
        => GetTrainingReadinessAsync(userId, cancellationToken);

    /// <summary>
    /// The manual path uses its own lower gate, 4 by default, all the way through, and skips the
    /// cooldown.
    /// </summary>
    public async Task<bool> StartManualTrainingFromFeedbackAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Readiness runs in full mode, so this pre-check counts prepared samples; its CanTrigger
        // is ignored because that reflects the automatic gate and the cooldown.
        var status = await GetTrainingReadinessAsync(userId, cancellationToken);
        if (status.UsableSampleCount < _manualMinSamples)
        {
            _logger.LogWarning("手动训练失败，可训练样本不足: {Current}/{Required}", status.UsableSampleCount, _manualMinSamples);
            return false;
        }

        // The cooldown is skipped, and the lower gate is passed again to the sample check and to
        // task creation; the trigger is recorded as manual.
        return await CheckAndTriggerAutoTrainingAsync(userId, cancellationToken, ignoreCooldown: true, triggerSource: "manual",
            minSamples: _manualMinSamples);
    }
}

/// <summary>
/// Readiness result for display; LastTrainingDate and CooldownRemainingDays stay at their defaults
/// when no completed, training or queued task exists.
/// </summary>
public class AutoTrainingStatus
{
    public bool CanTrigger { get; set; }
    public string Reason { get; set; } = string.Empty;
    public DateTime? LastTrainingDate { get; set; }
    public DateTime? LastFeedbackAt { get; set; }
    public int TotalFeedbackCount { get; set; }
    public int CorrectFeedbackCount { get; set; }
    public int IncorrectFeedbackCount { get; set; }
    public int UsableSampleCount { get; set; }
    public int RequiredSamples { get; set; }
    public int CooldownDays { get; set; }
    public int CooldownRemainingDays { get; set; }
    public float ProgressPercent { get; set; }
    public string? BackgroundStatusLine { get; set; }
    public DateTime? LastBackgroundCheckAt { get; set; }
    public DateTime? LastBackgroundTriggerAt { get; set; }
    public DateTime? LastFeedbackTriggerAt { get; set; }
    public DateTime? LastManualTriggerAt { get; set; }
}
