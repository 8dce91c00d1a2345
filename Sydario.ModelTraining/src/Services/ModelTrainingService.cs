/*
 * Keeps training tasks and user-trained models in two in-memory dictionaries guarded by one lock,
 * with an optional persistence store behind them. Reads check the cache first, then the store, and
 * usually copy store hits into the cache. Starting a task moves it from Created to Queued under
 * the lock, then runs the task manager in a background Task.Run. After a successful run with a
 * store, that background step records a UserTrainedModel, deactivates and undeploys the user's
 * other models of the same type, auto-deploys the new model and notifies the lifecycle notifier.
 * Deploy and undeploy steps act only when the inference service is the concrete
 * ModelInferenceService.
 */
using Microsoft.Extensions.Hosting;
using WslContainerd.Logging.Abstractions;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Engines;
using System.Collections.Concurrent;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 模型训练服务实现
/// </summary>
public class ModelTrainingService : IModelTrainingService
{
    private readonly IWslContainerdLogger _logger;
    private readonly TrainingPersistenceService _persistenceService;
    /// <summary>
    /// Keyed by task id and read or written only under _lockObject. Its instances are the same
    /// objects passed to the task manager, so a background run changes what later readers get from
    /// here.
    /// </summary>
    private readonly Dictionary<string, TrainingTask> _trainingTasks;
    /// <summary>
    /// Keyed by model id and touched only under _lockObject. It can hold store copies that replace
    /// earlier cached instances.
    /// </summary>
    private readonly Dictionary<string, UserTrainedModel> _userModels;
    /// <summary>
    /// Deploy and undeploy steps test this for the concrete ModelInferenceService type. Any other
    /// implementation, or null, turns those steps into no-ops, except in DeployTrainedModelAsync,
    /// which throws.
    /// </summary>
    private readonly IModelInferenceService? _modelInferenceService;
    private readonly ITrainingLifecycleNotifier? _lifecycleNotifier;
    private readonly object _lockObject = new();

    /// <summary>
    /// Runs the actual training and reports live progress. It is built here from a new
    /// TrainingEngine and the given or default inference engine.
    /// </summary>
    private readonly TrainingTaskManager _taskManager;

    public ModelTrainingService(
        IWslContainerdLogger logger,
        TrainingPersistenceService? persistenceService = null,
        IInferenceEngine? inferenceEngine = null,
        IModelInferenceService? modelInferenceService = null,
        ITrainingLifecycleNotifier? lifecycleNotifier = null)
    {
        _logger = logger;
        // The field may hold null despite the null-forgiving operator. Each later use checks it
        // first, so without a store the service works from the dictionaries alone.
        _persistenceService = persistenceService!;
        _modelInferenceService = modelInferenceService;
        _lifecycleNotifier = lifecycleNotifier;
        _trainingTasks = new Dictionary<string, TrainingTask>();
        _userModels = new Dictionary<string, UserTrainedModel>();

        var trainingEngine = new TrainingEngine(_logger);
        var inference = inferenceEngine ?? new InferenceEngine(_logger, null);
        _taskManager = new TrainingTaskManager(_logger, trainingEngine, inference);
    }

    /// <summary>
    /// Copies the request into a new Created task with a fresh GUID string id. The task is cached
    /// before it is persisted, so a failed save still returns a task that later lookups find in the
    /// cache. Only failures outside the save step are logged and rethrown.
    /// </summary>
    public async Task<TrainingTask> CreateTrainingTaskAsync(
        CreateTrainingTaskRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("创建训练任务: 用户={UserId}, 模型={ModelName}, 类型={ModelType}",
                request.UserId, request.ModelName, request.ModelType);

            var taskId = Guid.NewGuid().ToString();
            var task = new TrainingTask
            {
                Id = taskId,
                UserId = request.UserId,
                ModelName = request.ModelName,
                ModelType = request.ModelType,
                Purpose = request.Purpose,
                Configuration = request.Configuration,
                TrainingData = request.TrainingData,
                ValidationData = request.ValidationData,
                EnableReflex = request.EnableReflex,
                Priority = request.Priority,
                NegativeInputBlocklist = request.NegativeInputBlocklist,
                Status = TrainingTaskStatus.Created,
                CreatedAt = DateTime.UtcNow
            };

            // 保存任务（线程安全）
            lock (_lockObject)
            {
                _trainingTasks[taskId] = task;
            }

            // A save failure here is logged as a warning and not rethrown, so creation still
            // succeeds.
            if (_persistenceService != null)
            {
                try
                {
                    await _persistenceService.SaveTrainingTaskAsync(task, cancellationToken);
                }
                catch (Exception persistEx)
                {
                    _logger.LogWarning("训练任务持久化失败（继续使用内存缓存）: 任务ID={TaskId}, 错误={Error}",
                        taskId, persistEx.Message);
                }
            }

            _logger.LogInformation("训练任务创建成功: 任务ID={TaskId}", taskId);
            return task;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建训练任务失败: 用户={UserId}, 模型={ModelName}", request.UserId, request.ModelName);
            throw;
        }
    }

    /// <summary>
    /// Returns true once the background run is scheduled, not when training ends. It returns false
    /// if the task is unknown, the task is not in Created, or any step before scheduling throws.
    /// </summary>
    public async Task<bool> StartTrainingAsync(string taskId, Action<TrainingProgress>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始训练任务: 任务ID={TaskId}", taskId);

            TrainingTask? task;
            // The store lookup blocks because a lock body cannot contain await. Because the cache
            // insert shares this lock, two concurrent starts for the same uncached id end up with
            // one instance, which the Created check below relies on.
            lock (_lockObject)
            {
                if (!_trainingTasks.TryGetValue(taskId, out task))
                {
                    if (_persistenceService != null)
                    {
                        task = _persistenceService.GetTrainingTaskAsync(taskId, cancellationToken).GetAwaiter().GetResult();
                        if (task != null)
                        {
                            _trainingTasks[taskId] = task;
                        }
                    }
                }
            }

            if (task == null)
            {
                _logger.LogWarning("训练任务不存在: 任务ID={TaskId}", taskId);
                return false;
            }

            // Only a Created task can start. The check and the change to Queued share the lock, so
            // a second call for the same id sees Queued or later and returns false, and a task is
            // never queued twice.
            bool queued;
            lock (_lockObject)
            {
                queued = task.Status == TrainingTaskStatus.Created;
                if (queued)
                {
                    task.Status = TrainingTaskStatus.Queued;
                    task.StartedAt = DateTime.UtcNow;
                }
            }

            if (!queued)
            {
                _logger.LogWarning("训练任务状态不正确: 任务ID={TaskId}, 状态={Status}", taskId, task.Status);
                return false;
            }

            // Persists the Queued state. A failure only logs a warning, and training still starts.
            if (_persistenceService != null)
            {
                try
                {
                    await _persistenceService.SaveTrainingTaskAsync(task, cancellationToken);
                }
                catch (Exception persistEx)
                {
                    _logger.LogWarning("训练任务状态更新持久化失败: 任务ID={TaskId}, 错误={Error}",
                        taskId, persistEx.Message);
                }
            }

            // 启动后台任务执行训练
            _ = Task.Run(async () =>
            {
                // This call sits outside the try below, so that try catches and logs only the
                // persistence and deployment steps that follow. The token is also passed to
                // Task.Run, so if it is already cancelled at scheduling time the delegate does not
                // run and the task stays Queued.
                var result = await _taskManager.StartTrainingTaskAsync(task, progressCallback, cancellationToken);

                try
                {
                    if (_persistenceService != null)
                    {
                        // Saves the task in the state the run left it.
                        await _persistenceService.SaveTrainingTaskAsync(task, cancellationToken);

                        // A model record is built only when a store exists, the run succeeded and
                        // a model file path came back. Without a store, no UserTrainedModel is
                        // created.
                        if (result.Success && !string.IsNullOrEmpty(result.ModelFilePath))
                        {
                            // The version falls back to "1.0.0" when the result has none. Tags
                            // pair the fixed "routing_model" with the model type's name, and
                            // metrics fall back to an empty dictionary.
                            var userModel = new UserTrainedModel
                            {
                                Id = Guid.NewGuid().ToString(),
                                UserId = task.UserId,
                                ModelName = task.ModelName,
                                ModelType = task.ModelType,
                                Version = result.ModelVersion ?? "1.0.0",
                                TrainingTaskId = task.Id,
                                ModelFilePath = result.ModelFilePath,
                                ModelSize = result.ModelSize,
                                Accuracy = result.FinalAccuracy,
                                IsActive = true,
                                IsReflexModel = task.EnableReflex,
                                CreatedAt = DateTime.UtcNow,
                                LastUsedAt = DateTime.UtcNow,
                                UsageCount = 0,
                                Description = task.Purpose,
                                Tags = ["routing_model", task.ModelType.ToString()],
                                EstimatedResponseTime = result.TrainingTime,
                                PerformanceMetrics = result.Metrics ?? new Dictionary<string, float>()
                            };

                            // Passing the new model's id keeps it out of the deactivation. The
                            // returned ids drive both the cache update and the undeploy step
                            // below.
                            var deactivatedIds = await _persistenceService.DeactivateOtherUserModelsAsync(
                                task.UserId,
                                task.ModelType,
                                userModel.Id,
                                cancellationToken);

                            await _persistenceService.SaveUserTrainedModelAsync(userModel, cancellationToken);

                            // Only deactivated models that are already cached are flagged here.
                            // Uncached ones come back inactive from the store on their next read.
                            lock (_lockObject)
                            {
                                _userModels[userModel.Id] = userModel;
                                foreach (var deactivatedId in deactivatedIds)
                                {
                                    if (_userModels.TryGetValue(deactivatedId, out var deactivated))
                                    {
                                        deactivated.IsActive = false;
                                    }
                                }
                            }

                            // Old models are undeployed before the new one is deployed. A failure
                            // for one id is logged and does not stop the rest.
                            await UndeployModelsAsync(deactivatedIds, cancellationToken);

                            await TryAutoDeployModelAsync(userModel, cancellationToken);

                            // Fires even when auto-deploy failed or was skipped, because
                            // TryAutoDeployModelAsync swallows its errors.
                            _lifecycleNotifier?.NotifyTrainingCompleted(userModel);
                        }
                    }
                }
                catch (Exception persistEx)
                {
                    _logger.LogWarning("训练完成后持久化失败: 任务ID={TaskId}, 错误={Error}",
                        taskId, persistEx.Message);
                }
            }, cancellationToken);

            _logger.LogInformation("训练任务已加入队列并启动后台执行: 任务ID={TaskId}", taskId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "开始训练失败: 任务ID={TaskId}", taskId);
            return false;
        }
    }

    /// <summary>
    /// Prefers the task manager's live progress when it reports TotalEpochs greater than 0.
    /// Otherwise it falls back to the task's stored Progress. An unknown task or any error yields a
    /// new empty TrainingProgress, never null. For example, live progress with TotalEpochs 0 falls
    /// through to task.Progress.
    /// </summary>
    public async Task<TrainingProgress> GetTrainingProgressAsync(string taskId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var liveProgress = await _taskManager.GetTrainingProgressAsync(taskId, cancellationToken);
            if (liveProgress != null && liveProgress.TotalEpochs > 0)
            {
                return liveProgress;
            }

            TrainingTask? task;
            lock (_lockObject)
            {
                if (!_trainingTasks.TryGetValue(taskId, out task) && _persistenceService != null)
                {
                    // An exception from this blocking call arrives wrapped in AggregateException.
                    // The catch below still turns it into an empty progress.
                    task = _persistenceService.GetTrainingTaskAsync(taskId, cancellationToken).Result;
                    if (task != null) _trainingTasks[taskId] = task;
                }
            }

            if (task == null)
            {
                _logger.LogWarning("训练任务不存在: 任务ID={TaskId}", taskId);
                return new TrainingProgress();
            }

            return task.Progress;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取训练进度失败: 任务ID={TaskId}", taskId);
            return new TrainingProgress();
        }
    }

    /// <summary>
    /// Stopping is left to the task manager. Only when it reports success and a store exists is the
    /// cached task saved; that task is the same instance the manager received. A task missing from
    /// the cache is not saved, yet the method still returns the manager's result.
    /// </summary>
    public async Task<bool> StopTrainingAsync(string taskId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("停止训练任务: 任务ID={TaskId}", taskId);

            // 调用任务管理器停止训练
            var stopped = await _taskManager.StopTrainingTaskAsync(taskId, cancellationToken);

            // 更新本地任务状态
            if (stopped && _persistenceService != null)
            {
                TrainingTask? task;
                lock (_lockObject)
                {
                    _trainingTasks.TryGetValue(taskId, out task);
                }

                if (task != null)
                {
                    try
                    {
                        await _persistenceService.SaveTrainingTaskAsync(task, cancellationToken);
                    }
                    catch (Exception persistEx)
                    {
                        _logger.LogWarning("训练任务状态更新持久化失败: 任务ID={TaskId}, 错误={Error}",
                            taskId, persistEx.Message);
                    }
                }
            }

            return stopped;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "停止训练失败: 任务ID={TaskId}", taskId);
            return false;
        }
    }

    /// <summary>
    /// Accepts either a model id or a training task id. It throws ArgumentException when nothing
    /// resolves and InvalidOperationException without the concrete inference service; both are
    /// logged and rethrown. The model is marked active only after DeployModelAsync returns, so a
    /// deploy failure leaves the record unchanged. Unlike the post-training path, this does not
    /// deactivate the user's other models. The returned deployment record is new on each call and
    /// is not stored.
    /// </summary>
    public async Task<DeployedModel> DeployTrainedModelAsync(string modelOrTaskId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("部署训练模型: ID={Id}", modelOrTaskId);

            var userModel = await ResolveUserModelAsync(modelOrTaskId, cancellationToken);
            if (userModel == null)
            {
                throw new ArgumentException($"未找到可部署的模型: {modelOrTaskId}");
            }

            if (_modelInferenceService is not ModelInferenceService inferenceService)
            {
                throw new InvalidOperationException("推理服务未正确配置，无法部署模型");
            }

            await inferenceService.DeployModelAsync(userModel, cancellationToken);

            userModel.IsActive = true;
            userModel.LastUsedAt = DateTime.UtcNow;

            if (_persistenceService != null)
            {
                await _persistenceService.SaveUserTrainedModelAsync(userModel, cancellationToken);
            }

            lock (_lockObject)
            {
                _userModels[userModel.Id] = userModel;
            }

            var deploymentId = Guid.NewGuid().ToString();
            var deploymentResult = new DeployedModel
            {
                DeploymentId = deploymentId,
                ModelId = userModel.Id,
                DeploymentName = $"{userModel.ModelName}_deployment",
                Status = DeploymentStatus.Deployed,
                DeployedAt = DateTime.UtcNow,
                EndpointUrl = $"in-process://models/{userModel.Id}",
                Configuration = new DeploymentConfiguration(),
                HealthStatus = HealthStatus.Healthy,
                LastHealthCheck = DateTime.UtcNow
            };

            _logger.LogInformation("模型部署成功: 模型ID={ModelId}, 部署ID={DeploymentId}",
                userModel.Id, deploymentId);

            return deploymentResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "部署模型失败: ID={Id}", modelOrTaskId);
            throw;
        }
    }

    /// <summary>
    /// Skips silently without the concrete inference service. Failures are logged as warnings and
    /// never thrown, so callers carry on either way.
    /// </summary>
    private async Task TryAutoDeployModelAsync(UserTrainedModel userModel, CancellationToken cancellationToken)
    {
        if (_modelInferenceService is not ModelInferenceService inferenceService)
        {
            return;
        }

        try
        {
            await inferenceService.DeployModelAsync(userModel, cancellationToken);
            _logger.LogInformation("训练完成后自动部署模型: 模型ID={ModelId}", userModel.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("训练完成后自动部署失败: 模型ID={ModelId}, 错误={Error}",
                userModel.Id, ex.Message);
        }
    }

    /// <summary>
    /// Looks in three places in order: the cache by model id, the store by model id, then the cache
    /// by training task id. A store hit is returned without being cached. Because the task-id match
    /// searches only the cache, a model known only to the store cannot be found by its task id. The
    /// store call runs between two separate locks because it is awaited.
    /// </summary>
    private async Task<UserTrainedModel?> ResolveUserModelAsync(string modelOrTaskId, CancellationToken cancellationToken)
    {
        lock (_lockObject)
        {
            if (_userModels.TryGetValue(modelOrTaskId, out var inMemoryModel))
            {
                return inMemoryModel;
            }
        }

        if (_persistenceService != null)
        {
            var persisted = await _persistenceService.GetUserTrainedModelByIdAsync(modelOrTaskId, cancellationToken);
            if (persisted != null)
            {
                return persisted;
            }
        }

        lock (_lockObject)
        {
            // If several cached models share the task id, whichever the dictionary enumerates
            // first is returned.
            return _userModels.Values.FirstOrDefault(m => m.TrainingTaskId == modelOrTaskId);
        }
    }

    /// <summary>
    /// With a store, the store's list is returned and its entries overwrite cached ones by id.
    /// Without a store, the cache is filtered by user. Any error gives an empty array.
    /// </summary>
    public async Task<UserTrainedModel[]> ListUserModelsAsync(string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (_persistenceService != null)
            {
                var models = await _persistenceService.GetUserTrainedModelsAsync(userId, cancellationToken);

                lock (_lockObject)
                {
                    foreach (var m in models)
                    {
                        // Store copies replace cached instances, so later lookups by id return
                        // these objects.
                        _userModels[m.Id] = m;
                    }
                }

                return models;
            }

            lock (_lockObject)
            {
                return _userModels.Values
                    .Where(model => model.UserId == userId)
                    .ToArray();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取用户模型列表失败: 用户ID={UserId}", userId);
            return Array.Empty<UserTrainedModel>();
        }
    }

    /// <summary>
    /// Looks up the model by id only, in the cache and then the store, with no task-id fallback. It
    /// then undeploys it, deletes the store record, deletes the files and finally drops the cache
    /// entry. If the store delete throws, the catch returns false after the undeploy has already
    /// run, leaving the files and the cache entry in place.
    /// </summary>
    public async Task<bool> DeleteModelAsync(string modelId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("删除模型: 模型ID={ModelId}", modelId);

            UserTrainedModel? model;
            lock (_lockObject)
            {
                _userModels.TryGetValue(modelId, out model);
            }

            if (model == null && _persistenceService != null)
            {
                model = await _persistenceService.GetUserTrainedModelByIdAsync(modelId, cancellationToken);
            }

            if (model == null)
            {
                _logger.LogWarning("模型不存在: 模型ID={ModelId}", modelId);
                return false;
            }

            await UndeployModelsAsync(new[] { modelId }, cancellationToken);

            if (_persistenceService != null)
            {
                await _persistenceService.DeleteUserTrainedModelAsync(modelId, cancellationToken);
            }

            TryDeleteModelArtifacts(model);

            lock (_lockObject)
            {
                _userModels.Remove(modelId);
            }

            _logger.LogInformation("模型删除成功: 模型ID={ModelId}", modelId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除模型失败: 模型ID={ModelId}", modelId);
            return false;
        }
    }

    /// <summary>
    /// Tries each id on its own, so one failed undeploy is logged and the loop continues. Without
    /// the concrete inference service nothing happens.
    /// </summary>
    private async Task UndeployModelsAsync(string[] modelIds, CancellationToken cancellationToken)
    {
        if (_modelInferenceService is not ModelInferenceService inferenceService)
        {
            return;
        }

        foreach (var modelId in modelIds)
        {
            try
            {
                await inferenceService.UndeployModelAsync(modelId, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("卸载模型失败: 模型ID={ModelId}, 错误={Error}", modelId, ex.Message);
            }
        }
    }

    /// <summary>
    /// Removes the whole directory that holds the model file, recursively. It does so only when
    /// that directory exists and its path starts with ModelsRoot, compared ignoring case. For
    /// example, a file at &lt;root&gt;/abc/model.bin removes &lt;root&gt;/abc. An empty file path
    /// or any IO error only logs.
    /// </summary>
    private void TryDeleteModelArtifacts(UserTrainedModel model)
    {
        try
        {
            if (string.IsNullOrEmpty(model.ModelFilePath))
            {
                return;
            }

            var modelDir = Path.GetDirectoryName(model.ModelFilePath);
            var modelRoot = ModelTrainingPaths.ModelsRoot;

            if (modelDir != null &&
                modelDir.StartsWith(modelRoot, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(modelDir))
            {
                Directory.Delete(modelDir, recursive: true);
                _logger.LogInformation("已删除模型文件目录: {ModelDir}", modelDir);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("删除模型文件失败: 模型ID={ModelId}, 错误={Error}", model.Id, ex.Message);
        }
    }

    /// <summary>
    /// Checks the cache, then the store, caching any store hit. It returns null when the task is
    /// missing, no store exists, or an error occurs.
    /// </summary>
    public async Task<TrainingTask?> GetTrainingTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        try
        {
            lock (_lockObject)
            {
                if (_trainingTasks.TryGetValue(taskId, out var task))
                {
                    return task;
                }
            }

            if (_persistenceService != null)
            {
                var persisted = await _persistenceService.GetTrainingTaskAsync(taskId, cancellationToken);
                if (persisted != null)
                {
                    lock (_lockObject)
                    {
                        _trainingTasks[taskId] = persisted;
                    }
                }
                return persisted;
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取训练任务详情失败: 任务ID={TaskId}", taskId);
            return null;
        }
    }

    /// <summary>
    /// With a store, the result keeps the store's order. Without one, cached tasks for the user are
    /// sorted newest first by CreatedAt.
    /// </summary>
    public async Task<TrainingTask[]> GetTrainingHistoryAsync(string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (_persistenceService != null)
            {
                var tasks = await _persistenceService.GetUserTrainingTasksAsync(userId, cancellationToken);

                lock (_lockObject)
                {
                    // Cached instances are kept and returned in place of store copies, so a
                    // background training run keeps mutating the reference held in the cache.
                    for (var i = 0; i < tasks.Length; i++)
                    {
                        if (_trainingTasks.TryGetValue(tasks[i].Id, out var cached))
                        {
                            tasks[i] = cached;
                        }
                        else
                        {
                            // Uncached store copies join the cache, so later calls and background
                            // runs share them.
                            _trainingTasks[tasks[i].Id] = tasks[i];
                        }
                    }
                }

                return tasks;
            }

            lock (_lockObject)
            {
                return _trainingTasks.Values
                    .Where(task => task.UserId == userId)
                    .OrderByDescending(task => task.CreatedAt)
                    .ToArray();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取训练历史失败: 用户ID={UserId}", userId);
            return Array.Empty<TrainingTask>();
        }
    }

    /// <summary>
    /// Resolves by model id or task id, then bumps UsageCount and LastUsedAt on the resolved
    /// instance. The entry is cached under model.Id, which differs from the argument when the model
    /// was found through its task id. Any failure is only logged.
    /// </summary>
    public async Task RecordModelUsageAsync(string modelId, CancellationToken cancellationToken = default)
    {
        try
        {
            var model = await ResolveUserModelAsync(modelId, cancellationToken);
            if (model == null) return;

            model.UsageCount++;
            model.LastUsedAt = DateTime.UtcNow;

            lock (_lockObject)
            {
                _userModels[model.Id] = model;
            }

            if (_persistenceService != null)
            {
                await _persistenceService.SaveUserTrainedModelAsync(model, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("记录模型使用失败: 模型ID={ModelId}, 错误={Error}", modelId, ex.Message);
        }
    }

    /// <summary>
    /// Chooses among the user's models of this type, newest first, and needs at least two. The
    /// current model is the newest active one, or the newest overall if none is active; the target
    /// is the newest model that is not current. Example: A (newest), B active, C gives current B,
    /// target A. A active, B, C gives current A, target B.
    /// </summary>
    public async Task<UserTrainedModel?> RollbackActiveModelAsync(
        string userId,
        ModelType modelType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var models = await ListUserModelsAsync(userId, cancellationToken);

            var candidates = models
                .Where(m => m.ModelType == modelType)
                .OrderByDescending(m => m.CreatedAt)
                .ToList();

            if (candidates.Count < 2)
            {
                _logger.LogWarning("无可回滚的历史模型: 用户={UserId}, 类型={ModelType}", userId, modelType);
                return null;
            }

            var current = candidates.FirstOrDefault(m => m.IsActive) ?? candidates[0];
            var previous = candidates.FirstOrDefault(m => m.Id != current.Id);

            if (previous == null)
            {
                return null;
            }

            if (_persistenceService != null)
            {
                // The store deactivates every other model of this type except the target and
                // returns their ids, which are then undeployed. The current model is normally
                // among them.
                var deactivated = await _persistenceService.DeactivateOtherUserModelsAsync(
                    userId, modelType, previous.Id, cancellationToken);
                await UndeployModelsAsync(deactivated, cancellationToken);
            }

            // Flags current inactive on the instance itself so the cache reflects it even without
            // a store. Its saved state comes from the deactivation call above, since current is
            // not saved here.
            if (current.Id != previous.Id)
            {
                await UndeployModelsAsync(new[] { current.Id }, cancellationToken);
                current.IsActive = false;
            }

            previous.IsActive = true;

            if (_persistenceService != null)
            {
                await _persistenceService.SaveUserTrainedModelAsync(previous, cancellationToken);
            }

            lock (_lockObject)
            {
                _userModels[previous.Id] = previous;
                if (current.Id != previous.Id)
                {
                    _userModels[current.Id] = current;
                }
            }

            // A failed redeploy is only logged, and the target is still returned as active.
            await TryAutoDeployModelAsync(previous, cancellationToken);

            _logger.LogInformation("模型已回滚: 用户={UserId}, 类型={ModelType}, 当前={CurrentId}, 回滚至={PreviousId}",
                userId, modelType, current.Id, previous.Id);

            return previous;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "回滚模型失败: 用户={UserId}, 类型={ModelType}", userId, modelType);
            return null;
        }
    }
}
