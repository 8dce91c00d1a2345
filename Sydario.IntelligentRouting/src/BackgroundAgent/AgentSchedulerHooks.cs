/*
 * Runs registered background agent tasks on a polling loop. RegisterTask adds tasks to a list
 * guarded by a lock. On each pass StartAsync takes a snapshot of that list, runs every due task
 * one after another, logs and records each outcome, then waits one second. Stop clears the running
 * flag so the loop exits after the current pass, and the cancellation token ends it too.
 * AgentTaskBase decides when a task is due from its interval and the time of its last recorded
 * run.
 */
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.BackgroundAgent;

/// <summary>
/// 后台智能体架构调度器钩子
/// </summary>
public class AgentSchedulerHooks
{
    private readonly IWslContainerdLogger _logger;
    private bool _isRunning = false;
    /// <summary>
    /// RegisterTask and the loop in StartAsync both use this list, and every access goes through
    /// _lock.
    /// </summary>
    private readonly List<IAgentTask> _scheduledTasks = new();
    private readonly object _lock = new();

    public AgentSchedulerHooks(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 注册定时任务
    /// </summary>
    public void RegisterTask(IAgentTask task)
    {
        lock (_lock)
        {
            _scheduledTasks.Add(task);
            _logger.LogInformation("后台任务已注册: {0}, 间隔: {1}s", task.Name, task.IntervalSeconds);
        }
    }

    /// <summary>
    /// 启动调度器
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        _isRunning = true;
        _logger.LogInformation("后台智能体调度器已启动");
        
        while (_isRunning && !cancellationToken.IsCancellationRequested)
        {
            IAgentTask[] tasks;
            lock (_lock)
            {
                tasks = _scheduledTasks.ToArray(); // 复制列表避免锁住执行过程
            }
            
            foreach (var task in tasks)
            {
                // Tasks run one at a time on the loop, so a slow ExecuteAsync delays the due
                // checks of every later task and the next pass.
                if (task.ShouldExecute())
                {
                    try
                    {
                        _logger.LogDebug("执行后台任务: {0}", task.Name);
                        await task.ExecuteAsync(cancellationToken);
                        task.RecordExecution(true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "后台任务执行失败: {0}", task.Name);
                        task.RecordExecution(false);
                    }
                }
            }
            
            await Task.Delay(1000, cancellationToken);
        }
        
        _logger.LogInformation("后台智能体调度器已停止");
    }

    /// <summary>
    /// 停止调度器
    /// </summary>
    public void Stop()
    {
        _isRunning = false;
    }
}

/// <summary>
/// 后台任务基类
/// </summary>
public abstract class AgentTaskBase : IAgentTask
{
    protected readonly IWslContainerdLogger Logger;
    /// <summary>
    /// Stays null until the first RecordExecution, so a new task is due on the first pass.
    /// </summary>
    private DateTime? _lastExecutionTime;

    /// <inheritdoc />
    public abstract string Name { get; }

    /// <inheritdoc />
    public abstract int IntervalSeconds { get; }

    /// <inheritdoc />
    public abstract Task ExecuteAsync(CancellationToken cancellationToken = default);

    protected AgentTaskBase(IWslContainerdLogger logger)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public virtual bool ShouldExecute()
    {
        if (_lastExecutionTime == null)
            return true;

        var timeSinceLastExecution = DateTime.UtcNow - _lastExecutionTime.Value;
        // Example: with IntervalSeconds 3600, 3599.5 s elapsed gives false, and the first
        // one-second poll after 3600 s gives true.
        return timeSinceLastExecution.TotalSeconds >= IntervalSeconds;
    }

    /// <inheritdoc />
    public void RecordExecution(bool success)
    {
        // This is set on failure as well as success, so a failed task waits a full interval before
        // it is retried. The time is taken after ExecuteAsync finishes, so its run time adds to
        // the gap between runs.
        _lastExecutionTime = DateTime.UtcNow;
        Logger.LogDebug("任务执行完成: {0}, 成功: {1}", Name, success);
    }
}

/// <summary>
/// 示例后台学习任务（框架钩子）
/// </summary>
public class BackgroundLearningTask : AgentTaskBase
{
    public BackgroundLearningTask(IWslContainerdLogger logger) : base(logger)
    {
    }

    /// <inheritdoc />
    public override string Name => "background_learning";

    /// <inheritdoc />
    public override int IntervalSeconds => 3600; // 每小时执行一次

    /// <inheritdoc />
    public override async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("后台学习任务执行中...");
        
        await Task.Delay(100, cancellationToken);
        
        Logger.LogInformation("后台学习任务完成");
    }
}
