/*
 * Trains text models for TrainingTask objects and tracks them while they run. StartTrainingAsync
 * creates a linked cancellation source and stores it and the task in two concurrent dictionaries
 * keyed by task Id. It then dispatches on ModelType: text classification and sentiment analysis
 * pass labels through unchanged (null becomes empty), and the five routing kinds extract
 * next_action from a JSON label. Every branch funnels into TrainTextModelAsync, which reports
 * phases through UpdateTrainingPhase, hands fitting to MlNetTextClassificationTrainer, writes
 * extra routing files for routing models, and builds the TrainingResult. The completion,
 * cancellation and failure paths inside that method each remove the task from _activeTasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Services;
using Microsoft.ML;
using Microsoft.ML.Data;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Engines {

    /// <summary>
    /// 训练引擎实现
    /// </summary>
    public class TrainingEngine : ITrainingEngine {
        /// <summary>
        /// Tasks currently training, keyed by Id. GetTrainingProgressAsync reads from here, so a
        /// task that has finished or been stopped is no longer visible.
        /// </summary>
        private readonly IWslContainerdLogger _logger;
        private readonly ConcurrentDictionary<string, TrainingTask> _activeTasks;
        /// <summary>
        /// Linked cancellation sources keyed by task Id. Only StopTrainingAsync cancels an entry
        /// and removes it.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokens;
        private readonly object _lockObject = new object();

        /// <summary>
        /// A null logger throws immediately; both dictionaries start empty.
        /// </summary>
        public TrainingEngine(IWslContainerdLogger logger) {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _activeTasks = new ConcurrentDictionary<string, TrainingTask>();
            _cancellationTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
        }

        /// <summary>
        /// 开始训练
        /// </summary>
        public Task<TrainingResult> StartTrainingAsync(TrainingTask task,
            Action<TrainingProgress>? progressCallback = null,
            CancellationToken cancellationToken = default) {
            // Only the synchronous setup and the dispatch call run inside this try. An unsupported
            // ModelType throws from the switch's default arm and ends up in the catch below, which
            // returns a failed result instead of throwing.
            try {
                _logger.LogInformation("开始训练任务: 任务ID={TaskId}, 模型类型={ModelType}",
                    task.Id, task.ModelType);

                // The source is linked, so it cancels when either the caller's token fires or
                // StopTrainingAsync cancels it. Its token, not the caller's, is what the trainers
                // receive.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The indexer overwrites any earlier entry with the same Id instead of failing.
                _cancellationTokens[task.Id] = cts;

                task.Status = TrainingTaskStatus.Training;
                task.StartedAt = DateTime.UtcNow;
                // The task is registered before dispatch so progress queries can find it while
                // training runs.
                _activeTasks[task.Id] = task;

                // 根据模型类型选择训练策略
                return task.ModelType switch {
                    ModelType.TextClassification => TrainTextClassificationModelAsync(task, progressCallback, cts.Token),
                    ModelType.SentimentAnalysis => TrainSentimentAnalysisModelAsync(task, progressCallback, cts.Token),
                    ModelType.ToolSelection => TrainRoutingDecisionModelAsync(task, progressCallback, cts.Token),
                    ModelType.IntentClassification => TrainRoutingDecisionModelAsync(task, progressCallback, cts.Token),
                    ModelType.QuickResponse => TrainRoutingDecisionModelAsync(task, progressCallback, cts.Token),
                    ModelType.ContextUnderstanding => TrainRoutingDecisionModelAsync(task, progressCallback, cts.Token),
                    ModelType.Reflex => TrainRoutingDecisionModelAsync(task, progressCallback, cts.Token),
                    _ => throw new NotSupportedException($"不支持的模型类型: {task.ModelType}")
                };
            } catch (Exception ex) {
                _logger.LogError(ex, "开始训练任务失败: 任务ID={TaskId}", task.Id);
                task.Status = TrainingTaskStatus.Failed;
                task.CompletedAt = DateTime.UtcNow;
                // Returned as an already-completed task, so callers await it the same way as a
                // real training run.
                return Task.FromResult(new TrainingResult {
                    Success = false,
                    ErrorMessage = ex.Message,
                    CompletedAt = DateTime.UtcNow
                });
            }
        }

        /// <summary>
        /// 停止训练
        /// </summary>
        public Task<bool> StopTrainingAsync(string taskId, CancellationToken cancellationToken = default) {
            try {
                _logger.LogInformation("停止训练任务: 任务ID={TaskId}", taskId);

                // Cancels first, then removes the entry. An unknown Id skips both blocks.
                if (_cancellationTokens.TryGetValue(taskId, out var cts)) {
                    cts.Cancel();
                    _cancellationTokens.TryRemove(taskId, out _);
                }

                if (_activeTasks.TryGetValue(taskId, out var task)) {
                    // The status becomes Cancelled here right away. If the running trainer later
                    // observes the token, HandleTrainingCancelled sets Cancelled a second time.
                    task.Status = TrainingTaskStatus.Cancelled;
                    task.CompletedAt = DateTime.UtcNow;
                    _activeTasks.TryRemove(taskId, out _);
                }

                _logger.LogInformation("训练任务已停止: 任务ID={TaskId}", taskId);
                // Returns true even when no task with this Id was registered; false comes only
                // from an exception.
                return Task.FromResult(true);
            } catch (Exception ex) {
                _logger.LogError(ex, "停止训练任务失败: 任务ID={TaskId}", taskId);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// 获取训练进度
        /// </summary>
        public Task<TrainingProgress> GetTrainingProgressAsync(string taskId, CancellationToken cancellationToken = default) {
            try {
                if (_activeTasks.TryGetValue(taskId, out var task)) {
                    // Returns the task's live Progress object, so the caller sees later updates
                    // that training writes into it.
                    return Task.FromResult(task.Progress);
                }

                _logger.LogWarning("训练任务不存在: 任务ID={TaskId}", taskId);
                // Returned both for Ids never started and for tasks already removed on completion,
                // cancellation or failure, so a finished task reports a fresh all-zero progress.
                return Task.FromResult(new TrainingProgress());
            } catch (Exception ex) {
                _logger.LogError(ex, "获取训练进度失败: 任务ID={TaskId}", taskId);
                return Task.FromResult(new TrainingProgress());
            }
        }

        /// <summary>
        /// 验证训练配置
        /// </summary>
        public Task<ValidationResult> ValidateConfigurationAsync(TrainingConfiguration config) {
            try {
                var errors = new List<string>();
                var warnings = new List<string>();

                // A null config returns at once with a single error and skips the field checks.
                if (config == null) {
                    errors.Add("训练配置不能为空");
                    return Task.FromResult(new ValidationResult {
                        IsValid = false,
                        ErrorMessages = errors.ToArray()
                    });
                }

                // 基本验证
                if (config.Epochs <= 0) {
                    errors.Add("训练轮数必须大于0");
                }

                if (config.BatchSize <= 0) {
                    errors.Add("批次大小必须大于0");
                }

                if (config.LearningRate <= 0) {
                    errors.Add("学习率必须大于0");
                }

                // The checks accumulate rather than stop at the first failure. For example, Epochs
                // = 0 and BatchSize = -1 produce two messages and IsValid = false. Nothing is ever
                // added to warnings, so WarningMessages is empty on this path.
                var result = new ValidationResult {
                    IsValid = errors.Count == 0,
                    ErrorMessages = errors.ToArray(),
                    WarningMessages = warnings.ToArray()
                };

                _logger.LogInformation("配置验证完成: 有效={IsValid}, 错误数={ErrorCount}, 警告数={WarningCount}",
                    result.IsValid, result.ErrorMessages.Length, result.WarningMessages.Length);

                return Task.FromResult(result);
            } catch (Exception ex) {
                _logger.LogError(ex, "验证训练配置失败");
                return Task.FromResult(new ValidationResult {
                    IsValid = false,
                    ErrorMessages = new[] { $"验证失败: {ex.Message}" }
                });
            }
        }

        /// <summary>
        /// 获取支持的模型类型
        /// </summary>
        public Task<ModelType[]> GetSupportedModelTypesAsync() {
            // Reflex is not in this list, although StartTrainingAsync does dispatch it to the
            // routing trainer.
            return Task.FromResult(new[] {
                ModelType.TextClassification,
                ModelType.SentimentAnalysis,
                ModelType.ToolSelection,
                ModelType.IntentClassification,
                ModelType.QuickResponse,
                ModelType.ContextUnderstanding
            });
        }

        /// <summary>
        /// 获取训练引擎信息
        /// </summary>
        public Task<EngineInfo> GetEngineInfoAsync() {
            return Task.FromResult(new EngineInfo {
                Name = "Sydario Training Engine",
                Version = "1.0.0",
                Description = "Evolux智能路由系统的核心训练引擎，支持多种模型类型的训练",
                SupportedModelTypes = new[] {
                    ModelType.TextClassification,
                    ModelType.SentimentAnalysis,
                    ModelType.ToolSelection,
                    ModelType.IntentClassification,
                    ModelType.QuickResponse,
                    ModelType.ContextUnderstanding
                },
                SupportedDataFormats = new[] { "JSON", "CSV", "TXT" },
                ResourceRequirements = new ResourceRequirements {
                    MinMemoryMB = 1024,
                    RecommendedMemoryMB = 4096,
                    MinCpuCores = 2,
                    RecommendedCpuCores = 4,
                    RequiresGpu = false,
                    SupportedGpuTypes = new[] { "NVIDIA", "AMD" }
                }
            });
        }

        /// <summary>
        /// Text classification and sentiment analysis differ only in the base name passed to the
        /// shared trainer.
        /// </summary>
        private Task<TrainingResult> TrainTextClassificationModelAsync(TrainingTask task,
            Action<TrainingProgress>? progressCallback, CancellationToken cancellationToken) {
            return TrainTextModelAsync(task, "text_classification",
                label => label ?? string.Empty, progressCallback, cancellationToken);
        }

        private Task<TrainingResult> TrainSentimentAnalysisModelAsync(TrainingTask task,
            Action<TrainingProgress>? progressCallback, CancellationToken cancellationToken) {
            return TrainTextModelAsync(task, "sentiment_analysis",
                label => label ?? string.Empty, progressCallback, cancellationToken);
        }

        /// <summary>
        /// Each task gets its own folder under ModelsRoot named by its Id, so reusing an Id writes
        /// into the same folder.
        /// </summary>
        private static string GetModelOutputDir(TrainingTask task)
            => Path.Combine(ModelTrainingPaths.ModelsRoot, task.Id);

        /// <summary>
        /// 统一的文本模型训练流程：ML.NET 多类分类 + 旧版统计兜底。
        /// </summary>
        private async Task<TrainingResult> TrainTextModelAsync(TrainingTask task, string modelBaseName,
            Func<string, string> labelExtractor, Action<TrainingProgress>? progressCallback,
            CancellationToken cancellationToken) {
            _logger.LogInformation("开始训练文本模型: 任务ID={TaskId}, 模型={ModelBaseName}", task.Id, modelBaseName);

            try {
                // The preprocessing phase is reported at 0 and then at 1 around the emptiness
                // check. An empty sample set throws, the general catch turns it into a failed
                // result, and the task is removed.
                UpdateTrainingPhase(task, TrainingPhase.DataPreprocessing, 0.0f, progressCallback);
                var trainingSamples = task.TrainingData?.Samples ?? Array.Empty<TrainingSample>();
                if (trainingSamples.Length == 0)
                    throw new InvalidOperationException("训练数据为空，无法进行训练");
                UpdateTrainingPhase(task, TrainingPhase.DataPreprocessing, 1.0f, progressCallback);

                // PhaseProgress keeps only the last value set for each phase, so model
                // initialization stays at 0.5 in the final progress.
                UpdateTrainingPhase(task, TrainingPhase.ModelInitialization, 0.5f, progressCallback);
                var outputDir = GetModelOutputDir(task);
                // The trainer returns the model path, accuracy, loss, label statistics and a
                // UsedMlNet flag. That flag later chooses between the two ModelVersion strings.
                var mlResult = await MlNetTextClassificationTrainer.TrainAsync(
                    trainingSamples, outputDir, modelBaseName, labelExtractor, cancellationToken);

                // The routing files are produced only when the base name matches exactly the
                // literal that TrainRoutingDecisionModelAsync passes, so the two strings must stay
                // in sync.
                if (modelBaseName == "routing_decision") {
                    var labelExemplars = RoutingLabelExemplarStore.BuildMultiFromSamples(trainingSamples, labelExtractor);
                    var inputLabelIndex = RoutingLabelExemplarStore.BuildInputLabelIndexFromSamples(
                        trainingSamples, labelExtractor);
                    await RoutingLabelExemplarStore.SaveAsync(outputDir, labelExemplars, cancellationToken);
                    await RoutingLabelExemplarStore.SaveInputLabelIndexAsync(outputDir, inputLabelIndex, cancellationToken);
                    // The property pattern skips both a null and an empty blocklist, so no
                    // blocklist file is written in either case.
                    if (task.NegativeInputBlocklist is { Length: > 0 })
                        await RoutingNegativeInputStore.SaveAsync(outputDir, task.NegativeInputBlocklist, cancellationToken);
                }

                UpdateTrainingPhase(task, TrainingPhase.Training, 1.0f, progressCallback);

                // The trainer's accuracy and loss are recorded as the validation figures; the
                // training figures are left untouched.
                task.Progress.ValidationAccuracy = mlResult.Accuracy;
                task.Progress.ValidationLoss = mlResult.Loss;
                UpdateTrainingPhase(task, TrainingPhase.Validation, 1.0f, progressCallback);
                UpdateTrainingPhase(task, TrainingPhase.ModelSaving, 1.0f, progressCallback);

                // A final callback at 100 percent follows the per-phase callbacks, so a listener
                // sees completion even though it already saw ModelSaving at 1.0.
                task.Progress.ProgressPercentage = 100.0f;
                progressCallback?.Invoke(task.Progress);

                var stats = mlResult.Stats;
                var result = BuildTrainingResult(task, mlResult.ModelFilePath, mlResult.Accuracy,
                    mlResult.Loss, stats, trainingSamples.Length, mlResult.UsedMlNet);
                task.Status = TrainingTaskStatus.Completed;
                task.CompletedAt = DateTime.UtcNow;
                task.Result = result;
                // Removed only after Result and Status are set, so the task is complete before it
                // disappears from progress lookups.
                _activeTasks.TryRemove(task.Id, out _);

                _logger.LogInformation("文本模型训练完成: 任务ID={TaskId}, ML.NET={UsedMlNet}, 准确率={Accuracy}, 路径={ModelPath}",
                    task.Id, mlResult.UsedMlNet, result.FinalAccuracy, mlResult.ModelFilePath);

                return result;
            } catch (OperationCanceledException) {
                // Cancellation raised by the trainer or by the routing file writes lands here.
                // This catch must come before the general one, which would otherwise swallow it
                // and report a failure.
                return HandleTrainingCancelled(task);
            } catch (Exception ex) {
                return HandleTrainingFailed(task, ex);
            }
        }

        /// <summary>
        /// TrainingTime is measured from StartedAt, or from CreatedAt when StartedAt is unset.
        /// ModelSize is 0 if no file exists at the path. Missing top ratios become 0, so TopRatios
        /// {0.6, 0.3} gives top1 0.6, top2 0.3 and top3 0.
        /// </summary>
        private static TrainingResult BuildTrainingResult(TrainingTask task, string modelPath,
            float accuracy, float loss, LabelStats stats, int sampleCount, bool usedMlNet) {
            return new TrainingResult {
                Success = true,
                ModelFilePath = modelPath,
                FinalAccuracy = accuracy,
                FinalLoss = loss,
                TrainingTime = DateTime.UtcNow - (task.StartedAt ?? task.CreatedAt),
                ModelSize = File.Exists(modelPath) ? new FileInfo(modelPath).Length : 0,
                ModelVersion = usedMlNet ? "2.1.0-mlnet-zip" : "1.0.0-stats",
                CompletedAt = DateTime.UtcNow,
                Metrics = new Dictionary<string, float> {
                    ["accuracy"] = accuracy,
                    ["loss"] = loss,
                    ["sample_count"] = sampleCount,
                    ["label_count"] = stats.LabelCounts.Count,
                    ["major_label_ratio"] = stats.MajorLabelRatio,
                    ["top1_ratio"] = stats.TopRatios.Length > 0 ? stats.TopRatios[0] : 0,
                    ["top2_ratio"] = stats.TopRatios.Length > 1 ? stats.TopRatios[1] : 0,
                    ["top3_ratio"] = stats.TopRatios.Length > 2 ? stats.TopRatios[2] : 0,
                    ["used_mlnet"] = usedMlNet ? 1.0f : 0.0f
                }
            };
        }

        /// <summary>
        /// Overwrites CurrentPhase and that phase's entry, then calls the callback synchronously on
        /// the calling thread with the same shared Progress object.
        /// </summary>
        private static void UpdateTrainingPhase(TrainingTask task, TrainingPhase phase, float phaseProgress,
            Action<TrainingProgress>? progressCallback) {
            task.Progress.CurrentPhase = phase;
            task.Progress.PhaseProgress[phase] = phaseProgress;
            progressCallback?.Invoke(task.Progress);
        }

        /// <summary>
        /// The task is marked Cancelled and removed; the returned result carries no metrics or
        /// model path.
        /// </summary>
        private TrainingResult HandleTrainingCancelled(TrainingTask task) {
            _logger.LogInformation("训练被取消: 任务ID={TaskId}", task.Id);

            task.Status = TrainingTaskStatus.Cancelled;
            task.CompletedAt = DateTime.UtcNow;
            _activeTasks.TryRemove(task.Id, out _);

            return new TrainingResult {
                Success = false,
                ErrorMessage = "训练被用户取消",
                CompletedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Unlike the cancellation path, the exception message is stored on the task as well as in
        /// the returned result.
        /// </summary>
        private TrainingResult HandleTrainingFailed(TrainingTask task, Exception ex) {
            _logger.LogError(ex, "训练失败: 任务ID={TaskId}", task.Id);

            task.Status = TrainingTaskStatus.Failed;
            task.ErrorMessage = ex.Message;
            task.CompletedAt = DateTime.UtcNow;
            _activeTasks.TryRemove(task.Id, out _);

            return new TrainingResult {
                Success = false,
                ErrorMessage = ex.Message,
                CompletedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns the string value of the top-level next_action property. Blank input, JSON that
        /// fails to parse, a missing property or a non-string value all give an empty string; for
        /// example {"next_action":"search"} gives "search", and {"next_action":5} makes GetString
        /// throw inside the try, so the result is empty.
        /// </summary>
        private string ExtractRoutingLabel(string routingJson) {
            if (string.IsNullOrWhiteSpace(routingJson))
                return string.Empty;

            try {
                using var doc = JsonDocument.Parse(routingJson);
                if (doc.RootElement.TryGetProperty("next_action", out var nextAction))
                    return nextAction.GetString() ?? string.Empty;
            } catch {
            }

            return string.Empty;
        }

        /// <summary>
        /// Tool selection, intent classification, quick response, context understanding and reflex
        /// tasks all come here and share the same base name and label extractor.
        /// </summary>
        private Task<TrainingResult> TrainRoutingDecisionModelAsync(TrainingTask task,
            Action<TrainingProgress>? progressCallback, CancellationToken cancellationToken) {
            _logger.LogInformation("开始训练路由决策模型: 任务ID={TaskId}, 模型类型={ModelType}",
                task.Id, task.ModelType);

            return TrainTextModelAsync(task, "routing_decision",
                ExtractRoutingLabel, progressCallback, cancellationToken);
        }

    }

    /// <summary>
    /// Label statistics that come from the trainer's result. BuildTrainingResult reads the count of
    /// LabelCounts, MajorLabelRatio and the first three TopRatios by position as top1 to top3.
    /// </summary>
    public class LabelStats {
        public int TotalSamples { get; set; }

        public string MajorLabel { get; set; } = "unknown";

        public float MajorLabelRatio { get; set; }

        public Dictionary<string, int> LabelCounts { get; set; } = new();

        public float[] TopRatios { get; set; } = Array.Empty<float>();

        public string[] TopLabels { get; set; } = Array.Empty<string>();

        public float EstimatedAccuracy { get; set; }
    }
}
