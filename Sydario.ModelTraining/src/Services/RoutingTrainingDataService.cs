/*
 * Turns a user's stored routing feedback into model training data and training tasks.
 * PrepareTrainingPackageFromFeedbackAsync is the core pipeline: it fetches feedback, cleans it,
 * attaches interaction digests from PostgreSQL, deduplicates, picks positives, derives the
 * thumbs-down blocklist and converts the rows to samples. The other public methods either call it
 * or repeat its steps for reporting, and they wrap the work in try/catch so that failures become
 * null, false, empty data or a failure report. The PostgreSQL and model training services are
 * optional, and when they are absent enrichment and task creation are skipped instead of throwing.
 */
using Sydario.ModelTraining.API;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 路由反馈训练数据服务 — 从用户反馈数据准备训练数据并创建训练任务
/// 串联: RoutingFeedbackHandler → 反馈数据 → 转换 → 训练任务 → ModelTraining.Service</summary>
public class RoutingTrainingDataService
{
    private readonly TrainingPersistenceService _persistenceService;
    private readonly RoutingFeedbackToTrainingSampleConverter _converter;
    /// <summary>
    /// Optional; without it CreateTrainingTaskFromFeedbackAsync still builds the request but then
    /// returns null.
    /// </summary>
    private readonly IModelTrainingService? _modelTrainingService;
    /// <summary>
    /// Optional; without it feedback rows are not enriched with interaction digests.
    /// </summary>
    private readonly IPostgreSQLService? _pg;
    private readonly IWslContainerdLogger _logger;

    public RoutingTrainingDataService(
        TrainingPersistenceService persistenceService,
        RoutingFeedbackToTrainingSampleConverter converter,
        IWslContainerdLogger logger,
        IModelTrainingService? modelTrainingService = null,
        IPostgreSQLService? pg = null)
    {
        // The three required dependencies throw on null, while the two optional ones may stay
        // null.
        _persistenceService = persistenceService ?? throw new ArgumentNullException(nameof(persistenceService));
        _converter = converter ?? throw new ArgumentNullException(nameof(converter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _modelTrainingService = modelTrainingService;
        _pg = pg;
    }

    /// <summary>
    /// 从反馈数据创建训练任务（使用 ModelTraining.Service）
    /// </summary>
    public async Task<TrainingTask?> CreateTrainingTaskFromFeedbackAsync(
        string userId,
        string modelName,
        ModelType modelType,
        bool onlyCorrectFeedback = true,
        int minSamples = 100,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("从反馈数据创建训练任务: 用户={UserId}, 模型={ModelName}, 类型={ModelType}, 最少样本={MinSamples}", 
                userId, modelName, modelType, minSamples);

            // 1. 准备训练数据
            var package = await PrepareTrainingPackageFromFeedbackAsync(
                userId, onlyCorrectFeedback, 10000, cancellationToken);
            var samples = package.TrainingData.Samples;

            // The threshold is checked on converted samples, after cleaning, dedup and positive
            // selection, not on raw feedback counts.
            if (samples.Length < minSamples)
            {
                _logger.LogWarning("转换后训练样本不足，无法创建训练任务: 当前={Current}, 需要={Required}", 
                    samples.Length, minSamples);
                return null;
            }

            // The request is built and logged before the service check, so a missing training
            // service is only reported after the split has been done.
            var request = BuildCreateTrainingTaskRequest(package, userId, modelName, modelType);

            _logger.LogInformation("训练任务请求创建完成: 训练集={TrainCount}, 验证集={ValCount}",
                request.TrainingData.Samples?.Length ?? 0,
                request.ValidationData?.Samples?.Length ?? 0);

            if (_modelTrainingService == null)
            {
                _logger.LogWarning("未配置 IModelTrainingService，无法创建训练任务");
                return null;
            }

            return await _modelTrainingService.CreateTrainingTaskAsync(request, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "从反馈数据创建训练任务失败: 用户={UserId}", userId);
            return null;
        }
    }

    /// <summary>
    /// 准备训练数据（转换 + 👎 黑名单）。
    /// </summary>
    public async Task<RoutingTrainingPackage> PrepareTrainingPackageFromFeedbackAsync(
        string userId,
        bool onlyCorrectFeedback = true,
        int limit = 10000,
        CancellationToken cancellationToken = default)
    {
        // The fetch flag is false regardless of onlyCorrectFeedback, and narrowing to positives
        // happens later in this method. Exceptions from any step propagate, and the public
        // wrappers catch them.
        RoutingFeedbackData[] allFeedback = await _persistenceService.GetRoutingFeedbackForTrainingAsync(
            userId, false, limit, cancellationToken);
        RoutingFeedbackData[] cleanedAll = _converter.CleanFeedbackData(allFeedback);
        // Enrichment changes the Metadata of the cleaned rows in place, so it has to run before
        // dedup and conversion for the digests to reach the rows passed on.
        await EnrichFeedbackWithInteractionDigestAsync(userId, cleanedAll, cancellationToken).ConfigureAwait(false);
        RoutingFeedbackData[] deduped = _converter.DeduplicateForTraining(cleanedAll);
        var positiveSelected = _converter.SelectPositiveForTraining(deduped);
        // The blocklist is built from all deduped rows, whichever feedback set feeds the samples.
        var negativeInputBlocklist = RoutingNegativeInputStore.BuildFromFeedback(deduped);
        // onlyCorrectFeedback only chooses the input set; the converter is always called with
        // onlyCorrect set to true.
        var feedbackForSamples = onlyCorrectFeedback ? positiveSelected : deduped;
        var samples = _converter.ConvertToTrainingSamples(feedbackForSamples, onlyCorrect: true);

        return new RoutingTrainingPackage
        {
            TrainingData = new TrainingData
            {
                SourceType = DataSourceType.InMemory,
                Samples = samples,
                Format = DataFormat.Json
            },
            NegativeInputBlocklist = negativeInputBlocklist
        };
    }

    /// <summary>
    /// 训练数据统计报告（UI / 日志调试）。
    /// </summary>
    public async Task<RoutingTrainingDataReport> GetTrainingDataReportAsync(
        string userId,
        bool onlyCorrectFeedback = true,
        int limit = 10000,
        CancellationToken cancellationToken = default)
    {
        // These steps repeat PrepareTrainingPackageFromFeedbackAsync inline so that the raw,
        // cleaned and deduped arrays stay available for the analyzer. A change to one pipeline has
        // to be made in both places to keep the report accurate.
        try
        {
            RoutingFeedbackData[] allFeedback = await _persistenceService.GetRoutingFeedbackForTrainingAsync(
                userId, false, limit, cancellationToken);
            RoutingFeedbackData[] cleanedAll = _converter.CleanFeedbackData(allFeedback);
            await EnrichFeedbackWithInteractionDigestAsync(userId, cleanedAll, cancellationToken).ConfigureAwait(false);
            RoutingFeedbackData[] deduped = _converter.DeduplicateForTraining(cleanedAll);
            var positiveSelected = _converter.SelectPositiveForTraining(deduped);
            var negativeInputBlocklist = RoutingNegativeInputStore.BuildFromFeedback(deduped);
            var feedbackForSamples = onlyCorrectFeedback ? positiveSelected : deduped;
            var samples = _converter.ConvertToTrainingSamples(feedbackForSamples, onlyCorrect: true);

            return RoutingTrainingDataAnalyzer.Build(
                allFeedback,
                cleanedAll,
                deduped,
                samples,
                negativeBlockedInputCount: negativeInputBlocklist.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "生成训练数据报告失败: 用户={UserId}", userId);
            // On failure the report carries only the summary text and, as its single warning, the
            // exception message; no counts are set.
            return new RoutingTrainingDataReport
            {
                SummaryLine = "报告生成失败",
                Warnings = new List<string> { ex.Message }
            };
        }
    }

    /// <summary>
    /// 准备训练数据（仅样本，供 Inspector 等调用方使用）
    /// </summary>
    public async Task<TrainingData> PrepareTrainingDataFromFeedbackAsync(
        string userId,
        bool onlyCorrectFeedback = true,
        int limit = 10000,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("准备训练数据: 用户={UserId}, 仅正确={OnlyCorrect}, 限制={Limit}", 
                userId, onlyCorrectFeedback, limit);

            // Only the TrainingData part is returned; the blocklist is computed but dropped here.
            var package = await PrepareTrainingPackageFromFeedbackAsync(
                userId, onlyCorrectFeedback, limit, cancellationToken);
            var samples = package.TrainingData.Samples ?? Array.Empty<TrainingSample>();

            _logger.LogInformation("训练数据准备完成: 样本={OutputCount}, 👎黑名单={NegativeCount}",
                samples.Length, package.NegativeInputBlocklist.Length);

            return package.TrainingData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "准备训练数据失败: 用户={UserId}", userId);
            // A failure returns an empty in-memory sample set, which looks the same to callers as
            // a user with no usable feedback.
            return new TrainingData
            {
                SourceType = DataSourceType.InMemory,
                Samples = Array.Empty<TrainingSample>(),
                Format = DataFormat.Json
            };
        }
    }

    /// <summary>
    /// 检查用户是否有足够的反馈数据用于训练
    /// </summary>
    public async Task<bool> HasEnoughFeedbackForTrainingAsync(string userId, int minSamples = 100, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only minSamples + 50 rows are fetched (150 for the default of 100). Rows removed by
            // cleaning, dedup and positive selection lower the count, so the answer can be false
            // even when more feedback exists beyond that limit.
            var package = await PrepareTrainingPackageFromFeedbackAsync(userId, true, minSamples + 50, cancellationToken);
            var sampleCount = package.TrainingData.Samples?.Length ?? 0;
            var hasEnough = sampleCount >= minSamples;

            _logger.LogInformation("检查反馈数据充足性: 用户={UserId}, 可训练样本={SampleCount}, 👎黑名单={NegativeCount}, 足够={HasEnough}",
                userId, sampleCount, package.NegativeInputBlocklist.Length, hasEnough);
            
            return hasEnough;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查反馈数据充足性失败: 用户={UserId}", userId);
            return false;
        }
    }

    /// <summary>
    /// 构建训练任务请求（使用新的 CreateTrainingTaskRequest 格式）
    /// </summary>
    public static CreateTrainingTaskRequest BuildCreateTrainingTaskRequest(
        RoutingTrainingPackage package,
        string userId,
        string modelName,
        ModelType modelType)
    {
        // The first 20% of samples go to validation, and valCount truncates. For example, 12
        // samples give (int)2.4 = 2 validation and 10 training samples, and fewer than 5 samples
        // leave validation empty.
        var samples = package.TrainingData.Samples ?? Array.Empty<TrainingSample>();
        var valSplit = 0.2f;
        var valCount = (int)(samples.Length * valSplit);

        // Training and validation are disjoint slices in their original order; nothing is
        // shuffled.
        var trainSamples = samples.Skip(valCount).ToArray();
        var valSamples = samples.Take(valCount).ToArray();

        // QuickResponse models get a different purpose text and EnableReflex set to true. The
        // hyperparameters are fixed for every call, and the blocklist travels with the request.
        return new CreateTrainingTaskRequest
        {
            UserId = userId,
            ModelName = modelName,
            ModelType = modelType,
            Purpose = modelType == ModelType.QuickResponse
                ? "从用户反馈覆盖更新条件反射模型"
                : "从用户反馈数据训练路由决策模型",
            Configuration = new TrainingConfiguration
            {
                LearningRate = 0.001f,
                BatchSize = 32,
                Epochs = 10,
                ValidationSplit = valSplit,
                EarlyStoppingPatience = 3,
                UseDataAugmentation = true,
                UsePretrainedModel = true,
                PretrainedModelName = "qwen2.5:1.5b",
                OptimizerType = OptimizerType.Adam,
                LossFunctionType = LossFunctionType.CrossEntropy
            },
            TrainingData = new TrainingData
            {
                SourceType = DataSourceType.InMemory,
                Samples = trainSamples,
                Format = DataFormat.Json
            },
            ValidationData = new TrainingData
            {
                SourceType = DataSourceType.InMemory,
                Samples = valSamples,
                Format = DataFormat.Json
            },
            EnableReflex = modelType == ModelType.QuickResponse,
            Priority = TrainingPriority.Normal,
            NegativeInputBlocklist = package.NegativeInputBlocklist
        };
    }

    /// <summary>为反馈行回填 <c>metadata.interaction_digest</c>（按 session + 时间窗查询 PG，失败则跳过）。</summary>
    private async Task EnrichFeedbackWithInteractionDigestAsync(
        string userId,
        RoutingFeedbackData[] feedbackRows,
        CancellationToken cancellationToken)
    {
        // Returns early when no PostgreSQL service is configured, when there are no rows, or when
        // the user id is blank.
        if (_pg is null || feedbackRows.Length == 0 || string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        try
        {
            // Rows without a session id are never enriched, and grouping uses the exact,
            // case-sensitive session id.
            var grouped = feedbackRows
                .Where(f => !string.IsNullOrWhiteSpace(f.SessionId))
                .GroupBy(f => f.SessionId!, StringComparer.Ordinal);

            foreach (var group in grouped)
            {
                string sessionId = group.Key;
                DateTime minTs = group.Min(f => f.FeedbackTimestamp);
                // The query window starts 6 hours before the earliest feedback in the session,
                // capped at 400 events. For example, feedback at 14:00 and 15:30 reads events from
                // 08:00 onward.
                var since = minTs.AddHours(-6);
                IReadOnlyList<Sydario.PostgreSQL.Models.InteractionEventQueryRow> rows;
                try
                {
                    rows = await _pg.ListInteractionEventsAsync(userId, sessionId, since, 400, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed query for one session is logged at debug level and skips only that
                    // session.
                    _logger.LogDebug("拉取 interaction_events 失败 session={Session}: {Error}", sessionId, ex.Message);
                    continue;
                }

                if (rows.Count == 0)
                {
                    continue;
                }

                // The event rows are converted once per session and shared by every feedback row
                // in it. Each row then gets a digest built against its own timestamp.
                var inputs = rows.Select(r => new InteractionEventRow
                {
                    Category = r.Category,
                    Action = r.Action,
                    PayloadJson = r.PayloadJson,
                    TimestampUtc = r.TimestampUtc,
                    SessionId = r.SessionId
                }).ToList();

                foreach (var fb in group)
                {
                    fb.Metadata ??= new Dictionary<string, object>();
                    // An existing digest is kept, so rows that already carry one are not
                    // overwritten.
                    if (!fb.Metadata.ContainsKey("interaction_digest"))
                    {
                        fb.Metadata["interaction_digest"] = InteractionDigestBuilder.Build(inputs, fb.FeedbackTimestamp);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An unexpected error stops enrichment, but digests already written for earlier
            // sessions stay in place.
            _logger.LogWarning("enrich interaction_digest 失败: {Error}", ex.Message);
        }
    }
}
