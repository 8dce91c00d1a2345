/*
 * Deletes expired log and memory rows through the PostgreSQL service, and decides whether to
 * degrade when token or GPU memory use reaches a policy threshold. RunFullCleanupAsync calls the
 * log, memory and vector cleanups one after another and times them together into a CleanupResult.
 * Each cleanup catches its own exceptions, logs them and reports 0, so one failure does not stop
 * the later steps. Retention days and thresholds come from a CleanupPolicy, or from its defaults
 * when none is passed.
 */
using System.Diagnostics;
using WslContainerd.Logging.Abstractions;
using Sydario.PostgreSQL;
using WslContainerd.Milvus;

namespace Sydario.IntelligentRouting.Governance;

/// <summary>
/// 清理与成本控制服务
/// 降级策略
/// </summary>
public class CleanupService
{
    private readonly IWslContainerdLogger _logger;
    private readonly IPostgreSQLService _pgService;
    private readonly IMilvusService _milvusService;
    private readonly CleanupPolicy _policy;

    public CleanupService(
        IWslContainerdLogger logger,
        IPostgreSQLService pgService,
        IMilvusService milvusService,
        CleanupPolicy? policy = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pgService = pgService ?? throw new ArgumentNullException(nameof(pgService));
        _milvusService = milvusService ?? throw new ArgumentNullException(nameof(milvusService));
        // A null policy yields the defaults: 15-day log retention, a 100000-token budget and 20480
        // MB of GPU memory.
        _policy = policy ?? new CleanupPolicy();
    }

    /// <summary>
    /// 清理过期日志
    /// </summary>
    public async Task<int> CleanupExpiredLogsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The cutoff is counted back from the current UTC time; with the default 15, any log
            // timestamped more than 15 days before now is removed, and a retention of 0 would
            // remove everything older than now.
            var cutoffDate = DateTime.UtcNow.AddDays(-_policy.LogRetentionDays);

            // 直接使用PostgreSQLService执行清理
            var sql = @"DELETE FROM logs WHERE timestamp < @cutoff";
            // The cutoff is bound as the named parameter @cutoff rather than formatted into the
            // SQL text; the returned value is logged and reported as the deleted count.
            var deleted = await _pgService.ExecuteNonQueryAsync(
                "sydario", sql, new { cutoff = cutoffDate }
            );

            // Logs only when something was removed, so runs with nothing expired write no entry.
            if (deleted > 0)
            {
                _logger.LogInformation("清理过期日志: {0} 条（保留期: {1} 天）", deleted, _policy.LogRetentionDays);
            }

            return deleted;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清理过期日志失败");
            // A failure is reported as 0 rather than rethrown, which lets RunFullCleanupAsync go
            // on to the memory step.
            return 0;
        }
    }

    /// <summary>
    /// 清理过期记忆
    /// </summary>
    public async Task<int> CleanupExpiredMemoriesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // 直接使用PostgreSQLService执行清理
            const string sql = @"
                DELETE FROM memories 
                WHERE expiration_time IS NOT NULL 
                  AND expiration_time < NOW()
                  AND type != 3";  // 保留时间绑定

            // Expiry is compared with the database clock (NOW()), not the application's UTC time
            // used for logs; rows with no expiration_time and rows of type 3 are never removed
            // here, and the query takes no parameters, hence null.
            var deleted = await _pgService.ExecuteNonQueryAsync("memory", sql, null);

            if (deleted > 0)
            {
                _logger.LogInformation("清理过期记忆: {0} 条", deleted);
            }

            return deleted;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清理过期记忆失败");
            return 0;
        }
    }

    /// <summary>
    /// 清理孤立向量
    /// </summary>
    public Task<int> CleanupOrphanVectorsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // 孤立向量清理为占位实现
            _logger.LogInformation("孤立向量清理（占位）");
            return Task.FromResult(0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清理孤立向量失败");
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// 检查成本阈值并降级
    /// </summary>
    public Task<CostControlResult> CheckCostThresholdsAsync(int currentTokensUsed, int currentGpuMemoryMB)
    {
        // Starts as not degraded; each check below can only switch it on, never back off.
        var result = new CostControlResult
        {
            ShouldDegrade = false
        };

        // Token预算检查
        if (currentTokensUsed >= _policy.TokenBudgetThreshold)
        {
            // The threshold is inclusive: using exactly 100000 tokens under the default policy
            // already triggers degradation.
            result.ShouldDegrade = true;
            result.Reason = $"Token预算超限（{currentTokensUsed}/{_policy.TokenBudgetThreshold}）";
            _logger.LogWarning(result.Reason);
        }

        // GPU显存检查
        if (currentGpuMemoryMB >= _policy.GpuMemoryThresholdMB)
        {
            // This check runs independently of the token check; with 120000 tokens and 21000 MB
            // both warnings are logged, but this assignment overwrites Reason, so the GPU message
            // is the one returned.
            result.ShouldDegrade = true;
            result.Reason = $"显存超限（{currentGpuMemoryMB}/{_policy.GpuMemoryThresholdMB}MB）";
            _logger.LogWarning(result.Reason);
        }

        // Nothing here is awaited, so the result is wrapped in an already completed task.
        return Task.FromResult(result);
    }

    /// <summary>
    /// 执行综合清理
    /// </summary>
    public async Task<CleanupResult> RunFullCleanupAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("开始综合清理...");

        // One stopwatch spans all three steps, so DurationMs is their combined wall time.
        var sw = Stopwatch.StartNew();

        // The steps run strictly in sequence; because each one swallows its exceptions and returns
        // 0, a failed step shows up as a zero count rather than ending the run.
        var logsDeleted = await CleanupExpiredLogsAsync(cancellationToken);
        var memoriesDeleted = await CleanupExpiredMemoriesAsync(cancellationToken);
        var vectorsDeleted = await CleanupOrphanVectorsAsync(cancellationToken);

        sw.Stop();

        var result = new CleanupResult
        {
            LogsDeleted = logsDeleted,
            MemoriesDeleted = memoriesDeleted,
            VectorsDeleted = vectorsDeleted,
            DurationMs = sw.ElapsedMilliseconds
        };

        _logger.LogInformation(
            "综合清理完成 - 日志: {0}, 记忆: {1}, 向量: {2}, 耗时: {3}ms",
            logsDeleted, memoriesDeleted, vectorsDeleted, sw.ElapsedMilliseconds
        );

        return result;
    }
}

/// <summary>
/// 清理策略
/// </summary>
public class CleanupPolicy
{
    /// <summary>
    /// 日志保留天数（默认15天）
    /// </summary>
    public int LogRetentionDays { get; set; } = 15;

    /// <summary>
    /// 记忆保留天数（默认90天）
    /// </summary>
    public int MemoryRetentionDays { get; set; } = 90;

    /// <summary>
    /// Token预算阈值
    /// </summary>
    public int TokenBudgetThreshold { get; set; } = 100000;

    /// <summary>
    /// GPU显存阈值（MB）
    /// </summary>
    public int GpuMemoryThresholdMB { get; set; } = 20480; // 20GB
}

/// <summary>
/// 成本控制结果
/// </summary>
public class CostControlResult
{
    public bool ShouldDegrade { get; set; }
    /// <summary>
    /// Empty while ShouldDegrade is false; otherwise it holds the message of the last threshold
    /// that was exceeded.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// 清理结果
/// </summary>
public class CleanupResult
{
    public int LogsDeleted { get; set; }
    public int MemoriesDeleted { get; set; }
    public int VectorsDeleted { get; set; }
    /// <summary>
    /// Milliseconds for the whole sequential cleanup, taken from the stopwatch in
    /// RunFullCleanupAsync.
    /// </summary>
    public long DurationMs { get; set; }
}
