/*
 * Tracks training jobs handed to a training engine, keyed by task id. StartTrainingTaskAsync
 * validates the configuration, starts the engine under a lock and records the job in two
 * dictionaries; a continuation removes both entries when the engine's task ends, and stopping or
 * disposing removes them too. Query methods read these dictionaries or forward to the engines, and
 * most of them catch exceptions and return a default value instead. GetSystemResourceUsageAsync
 * keeps the previous CPU sample in fields, so each call measures usage since the call before it.
 */
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Engines;
using System.Collections.Concurrent;
using System.Diagnostics;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 训练任务管理器
/// 管理训练任务的生命周期
/// </summary>
public class TrainingTaskManager : IDisposable
{
    private readonly IWslContainerdLogger _logger;
    private readonly ITrainingEngine _trainingEngine;
    private readonly IInferenceEngine _inferenceEngine;
    /// <summary>
    /// Task objects by id, used for status and listing. Entries leave on completion, stop, cleanup
    /// or dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrainingTask> _activeTasks;
    /// <summary>
    /// Engine task per id. Presence here is what counts as running, and it lets a repeat start for
    /// the same id get the existing task back instead of launching another.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<TrainingResult>> _runningTasks;
    /// <summary>
    /// Guards the check-and-insert in StartTrainingTaskAsync, so two concurrent starts for one id
    /// cannot both launch the engine.
    /// </summary>
    private readonly object _lockObject = new();
    private bool _disposed = false;
    
    // 性能监控相关字段
    private DateTime _lastCpuSampleTime = DateTime.MinValue;
    /// <summary>
    /// Previous CPU sample. DateTime.MinValue marks that no sample exists yet, so the first usage
    /// call reports 0% CPU.
    /// </summary>
    private TimeSpan _lastTotalProcessorTime = TimeSpan.Zero;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="trainingEngine">训练引擎</param>
    /// <param name="inferenceEngine">推理引擎</param>
    public TrainingTaskManager(
        IWslContainerdLogger logger,
        ITrainingEngine trainingEngine,
        IInferenceEngine inferenceEngine)
    {
        // All three dependencies are checked here, so a missing one fails at construction rather
        // than at the first call.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _trainingEngine = trainingEngine ?? throw new ArgumentNullException(nameof(trainingEngine));
        _inferenceEngine = inferenceEngine ?? throw new ArgumentNullException(nameof(inferenceEngine));
        _activeTasks = new ConcurrentDictionary<string, TrainingTask>();
        _runningTasks = new ConcurrentDictionary<string, Task<TrainingResult>>();
    }

    /// <summary>
    /// 启动训练任务
    /// </summary>
    /// <param name="task">训练任务</param>
    /// <param name="progressCallback">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>训练结果</returns>
    public Task<TrainingResult> StartTrainingTaskAsync(
        TrainingTask task,
        Action<TrainingProgress>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("启动训练任务: 任务ID={TaskId}, 用户={UserId}, 模型={ModelName}", 
                task.Id, task.UserId, task.ModelName);

            // 检查任务是否已在运行
            if (_runningTasks.ContainsKey(task.Id))
            {
                // Fast path for a duplicate start: the caller shares the task already running for
                // this id.
                _logger.LogWarning("训练任务已在运行: 任务ID={TaskId}", task.Id);
                return _runningTasks[task.Id];
            }

            // 验证训练配置
            Task<ValidationResult> validationTask = _trainingEngine.ValidateConfigurationAsync(task.Configuration);
            // Blocks the calling thread until validation finishes. If the token is cancelled, Wait
            // throws, and the outer catch turns that into a failed result.
            validationTask.Wait(cancellationToken);
            if (!validationTask.Result.IsValid)
            {
                _logger.LogError("训练配置验证失败: 任务ID={TaskId}, 错误={Errors}", 
                    task.Id, string.Join(", ", validationTask.Result.ErrorMessages));
                
                // An invalid configuration never reaches the engine or the dictionaries; the
                // caller gets an already-completed failed result that lists every error.
                return Task.FromResult(new TrainingResult
                {
                    Success = false,
                    ErrorMessage = $"配置验证失败: {string.Join(", ", validationTask.Result.ErrorMessages)}",
                    CompletedAt = DateTime.UtcNow
                });
            }

            // 记录警告信息
            if (validationTask.Result.WarningMessages.Length > 0)
            {
                // Warnings are only logged and do not stop the start.
                _logger.LogWarning("训练配置存在警告: 任务ID={TaskId}, 警告={Warnings}", 
                    task.Id, string.Join(", ", validationTask.Result.WarningMessages));
            }

            // 启动训练任务
            Task<TrainingResult> trainingTask;
            lock (_lockObject)
            {
                // Checked again inside the lock, because another caller may have registered this
                // id after the unlocked check above.
                if (_runningTasks.TryGetValue(task.Id, out var existingTask))
                {
                    _logger.LogWarning("训练任务已在运行: 任务ID={TaskId}", task.Id);
                    return existingTask;
                }

                // The engine start and both inserts happen under the lock, so the id is registered
                // before any other starter can enter. If StartTrainingAsync throws synchronously,
                // nothing is recorded and the outer catch returns a failed result.
                trainingTask = _trainingEngine.StartTrainingAsync(task, progressCallback, cancellationToken);
            
                // 添加到运行中的任务列表
                _runningTasks[task.Id] = trainingTask;
                _activeTasks[task.Id] = task;
            }

            // 设置任务完成后的清理逻辑
            trainingTask.ContinueWith(t =>
            {
                // Removes both entries whatever the outcome. With ExecuteSynchronously this runs
                // on the thread that completes the engine task; if that task is already complete,
                // it runs inline before ContinueWith returns.
                _runningTasks.TryRemove(task.Id, out var _);
                _activeTasks.TryRemove(task.Id, out var _);
                
                if (t.IsFaulted)
                {
                    _logger.LogError(t.Exception, "训练任务执行失败: 任务ID={TaskId}", task.Id);
                }
                else if (t.IsCanceled)
                {
                    _logger.LogInformation("训练任务被取消: 任务ID={TaskId}", task.Id);
                }
                else
                {
                    // Reading t.Result cannot throw here, because faulted and cancelled tasks took
                    // the earlier branches.
                    _logger.LogInformation("训练任务完成: 任务ID={TaskId}, 成功={Success}", 
                        task.Id, t.Result.Success);
                }
            }, TaskContinuationOptions.ExecuteSynchronously);

            // Callers get the engine's own task, not the continuation, so awaiting it yields the
            // TrainingResult without waiting for the cleanup.
            return trainingTask;
        }
        catch (Exception ex)
        {
            // Exceptions from validation, a cancelled wait or a synchronous engine failure become
            // a completed failed result that carries the exception message.
            _logger.LogError(ex, "启动训练任务失败: 任务ID={TaskId}", task.Id);
            return Task.FromResult(new TrainingResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                CompletedAt = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// 停止训练任务
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功</returns>
    public Task<bool> StopTrainingTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("停止训练任务: 任务ID={TaskId}", taskId);

            Task<bool> result = _trainingEngine.StopTrainingAsync(taskId, cancellationToken);
            // Blocks until the engine answers. The entries are then removed whether it reported
            // true or false, while an exception skips the removal and yields false.
            result.Wait(cancellationToken);

            // 从运行中的任务列表移除
            _runningTasks.TryRemove(taskId, out var _);
            _activeTasks.TryRemove(taskId, out var _);

            // The task is already complete here, so reading Result does not block.
            _logger.LogInformation("训练任务已停止: 任务ID={TaskId}, 成功={Success}", taskId, result.Result);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "停止训练任务失败: 任务ID={TaskId}", taskId);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// 获取训练进度
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>训练进度</returns>
    public Task<TrainingProgress> GetTrainingProgressAsync(string taskId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only a synchronous throw from the engine call is caught here. A returned task that
            // faults later passes its exception on to whoever awaits it.
            return _trainingEngine.GetTrainingProgressAsync(taskId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取训练进度失败: 任务ID={TaskId}", taskId);
            return Task.FromResult(new TrainingProgress());
        }
    }

    /// <summary>
    /// 获取活跃任务列表
    /// </summary>
    /// <returns>活跃任务列表</returns>
    public Task<TrainingTask[]> GetActiveTasksAsync()
    {
        try
        {
            // Returns a snapshot array, so later starts and removals do not change it.
            return Task.FromResult(_activeTasks.Values.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取活跃任务列表失败");
            return Task.FromResult(Array.Empty<TrainingTask>());
        }
    }

    /// <summary>
    /// 获取运行中的任务ID列表
    /// </summary>
    /// <returns>运行中的任务ID列表</returns>
    public Task<string[]> GetRunningTaskIdsAsync()
    {
        try
        {
            return Task.FromResult(_runningTasks.Keys.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取运行中任务列表失败");
            return Task.FromResult(Array.Empty<string>());
        }
    }

    /// <summary>
    /// 检查任务是否在运行
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <returns>是否在运行</returns>
    public Task<bool> IsTaskRunningAsync(string taskId)
    {
        // Reflects only the dictionary: true from registration until the completion continuation,
        // a stop or dispose removes the id.
        return Task.FromResult(_runningTasks.ContainsKey(taskId));
    }

    /// <summary>
    /// 获取任务状态
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <returns>任务状态</returns>
    public Task<TrainingTaskStatus> GetTaskStatusAsync(string taskId)
    {
        try
        {
            if (_activeTasks.TryGetValue(taskId, out var task))
            {
                return Task.FromResult(task.Status);
            }

            // An id missing from the active dictionary reports Failed, whether it was never
            // started or was removed after it finished.
            return Task.FromResult(TrainingTaskStatus.Failed); // 任务不存在
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取任务状态失败: 任务ID={TaskId}", taskId);
            return Task.FromResult(TrainingTaskStatus.Failed);
        }
    }

    /// <summary>
    /// 获取训练引擎信息
    /// </summary>
    /// <returns>引擎信息</returns>
    public Task<Sydario.ModelTraining.Engines.EngineInfo> GetTrainingEngineInfoAsync()
    {
        try
        {
            return _trainingEngine.GetEngineInfoAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取训练引擎信息失败");
            return Task.FromResult(new Sydario.ModelTraining.Engines.EngineInfo());
        }
    }

    /// <summary>
    /// 获取推理引擎信息
    /// </summary>
    /// <returns>引擎信息</returns>
    public Task<Sydario.ModelTraining.Engines.InferenceEngineInfo> GetInferenceEngineInfoAsync()
    {
        try
        {
            return _inferenceEngine.GetEngineInfoAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取推理引擎信息失败");
            return Task.FromResult(new Sydario.ModelTraining.Engines.InferenceEngineInfo());
        }
    }

    /// <summary>
    /// 获取系统资源使用情况
    /// </summary>
    /// <returns>系统资源使用情况</returns>
    public Task<SystemResourceUsage> GetSystemResourceUsageAsync()
    {
        try
        {
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var currentTime = DateTime.UtcNow;
            var currentTotalProcessorTime = process.TotalProcessorTime;
            
            // 计算CPU使用率（基于时间间隔）
            double cpuUsagePercent = 0;
            if (_lastCpuSampleTime != DateTime.MinValue)
            {
                // Process CPU time divided by wall time across all cores. For example, 2,000 ms of
                // CPU time over a 1,000 ms interval on 4 cores gives 2000 / (1000 × 4) × 100 =
                // 50%.
                var timeInterval = (currentTime - _lastCpuSampleTime).TotalMilliseconds;
                var cpuTimeInterval = (currentTotalProcessorTime - _lastTotalProcessorTime).TotalMilliseconds;
                
                if (timeInterval > 0)
                {
                    cpuUsagePercent = (cpuTimeInterval / (timeInterval * Environment.ProcessorCount)) * 100;
                    // Clamped to 0–100. The guard above keeps a zero or negative interval from
                    // dividing and leaves the value at 0.
                    cpuUsagePercent = Math.Clamp(cpuUsagePercent, 0, 100);
                }
            }
            
            // 更新采样数据
            _lastCpuSampleTime = currentTime;
            _lastTotalProcessorTime = currentTotalProcessorTime;
            
            // For example, a working set of 1,610,612,736 bytes becomes 1,610,612,736 / 1024 /
            // 1024 = 1536 MB; the integer division drops any remainder.
            var usage = new SystemResourceUsage
            {
                MemoryUsageMB = process.WorkingSet64 / 1024 / 1024,
                CpuUsagePercent = cpuUsagePercent,
                ActiveTasksCount = _activeTasks.Count,
                RunningTasksCount = _runningTasks.Count,
                LastUpdated = DateTime.UtcNow
            };

            return Task.FromResult(usage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取系统资源使用情况失败");
            return Task.FromResult(new SystemResourceUsage());
        }
    }

    /// <summary>
    /// 清理已完成的任务
    /// </summary>
    /// <param name="olderThan">清理早于此时间的任务</param>
    /// <returns>清理的任务数量</returns>
    public Task<int> CleanupCompletedTasksAsync(DateTime olderThan)
    {
        try
        {
            // Only tasks with a terminal status and a CompletedAt earlier than olderThan qualify,
            // so a terminal task without CompletedAt is kept. The running dictionary is not
            // touched.
            var tasksToCleanup = _activeTasks.Values
                .Where(task => task.Status == TrainingTaskStatus.Completed || 
                              task.Status == TrainingTaskStatus.Failed || 
                              task.Status == TrainingTaskStatus.Cancelled)
                .Where(task => task.CompletedAt.HasValue && task.CompletedAt.Value < olderThan)
                .ToList();

            int cleanedCount = 0;
            foreach (var task in tasksToCleanup)
            {
                // Counts only the entries this call actually removed, so one removed at the same
                // moment by the completion continuation is not counted.
                if (_activeTasks.TryRemove(task.Id, out var _))
                {
                    cleanedCount++;
                }
            }

            _logger.LogInformation("清理已完成任务: 清理数量={Count}", cleanedCount);
            return Task.FromResult(cleanedCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清理已完成任务失败");
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    /// <param name="disposing">是否正在释放</param>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // 停止所有运行中的任务
                foreach (var taskId in _runningTasks.Keys.ToArray())
                {
                    try
                    {
                        // Stops each id from a snapshot of the keys, because stopping removes
                        // entries during the loop. An exception for one id is logged and the
                        // remaining ids are still stopped.
                        StopTrainingTaskAsync(taskId).Wait(TimeSpan.FromSeconds(5));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "停止训练任务时发生错误: 任务ID={TaskId}", taskId);
                    }
                }

                // 清理资源
                _activeTasks.Clear();
                _runningTasks.Clear();
            }
            // Set even when disposing is false, so any later Dispose call does nothing.
            _disposed = true;
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// 系统资源使用情况
/// </summary>
public class SystemResourceUsage
{
    public long MemoryUsageMB { get; set; }
    public double CpuUsagePercent { get; set; }
    public int ActiveTasksCount { get; set; }
    public int RunningTasksCount { get; set; }
    /// <summary>
    /// Defaults to construction time, so the fallback object returned on error still carries a
    /// timestamp.
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
