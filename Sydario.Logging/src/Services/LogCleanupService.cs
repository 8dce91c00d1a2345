/*
 * Runs a hosted background loop that deletes stored log rows older than a retention window through
 * LogQueryService, then waits a fixed interval and repeats until the host stops. Each cutoff is
 * DateTime.UtcNow minus the retention period at the moment of the call. The same deletion can be
 * run on demand with an optional retention override. A statistics call counts all rows and the
 * rows up to the cutoff by summing LogQueryService's per-level counts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sydario.Logging.Services;

namespace Sydario.Logging.Services;

/// <summary>
/// 日志清理服务
/// </summary>
public class LogCleanupService : BackgroundService
{
    private readonly LogQueryService _logQueryService;
    private readonly ILogger<LogCleanupService> _logger;
    private readonly TimeSpan _cleanupInterval;
    private readonly TimeSpan _retentionPeriod;

    public LogCleanupService(
        LogQueryService logQueryService,
        ILogger<LogCleanupService> logger,
        TimeSpan? cleanupInterval = null,
        TimeSpan? retentionPeriod = null)
    {
        _logQueryService = logQueryService ?? throw new ArgumentNullException(nameof(logQueryService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _cleanupInterval = cleanupInterval ?? TimeSpan.FromHours(24); // 默认每24小时清理一次
        _retentionPeriod = retentionPeriod ?? TimeSpan.FromDays(15);   // 默认保留15天
    }

    /// <summary>
    /// The first cleanup runs as soon as the service starts, not after one interval has passed.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("日志清理服务启动 - 清理间隔: {0}, 保留期: {1}", 
            _cleanupInterval, _retentionPeriod);

        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed run is logged and the loop keeps going, so one database error does not stop
            // later cleanups.
            try
            {
                await PerformCleanupAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "日志清理过程中发生错误");
            }

            // 等待下次清理

            try
            {
                // A stop request during the wait ends the loop through break, so the stop message
                // is still logged and no cancellation escapes.
                await Task.Delay(_cleanupInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                 break;
            }
        }

        _logger.LogInformation("日志清理服务已停止");
    }

    /// <summary>
    /// 执行日志清理
    /// </summary>
    private async Task PerformCleanupAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Example: with the default 15-day retention, a call made at UTC time T deletes rows
            // stamped before T minus 15 days.
            var cutoffTime = DateTime.UtcNow - _retentionPeriod;
            
            _logger.LogInformation("开始清理 {0} 之前的日志", cutoffTime);
            
            var deletedCount = await _logQueryService.CleanupOldLogsAsync(cutoffTime);
            
            if (deletedCount > 0)
            {
                _logger.LogInformation("日志清理完成 - 删除了 {0} 条过期日志", deletedCount);
            }
            else
            {
                _logger.LogDebug("日志清理完成 - 没有需要删除的过期日志");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "执行日志清理失败");
            // Rethrows after logging, so ExecuteAsync's catch sees the failure too and each failed
            // run is logged twice.
            throw;
        }
    }

    /// <summary>
    /// 手动触发日志清理
    /// </summary>
    /// <param name="retentionPeriod">保留期（可选，默认使用服务配置）</param>
    /// <returns>删除的日志数量</returns>
    public async Task<int> TriggerCleanupAsync(TimeSpan? retentionPeriod = null)
    {
        // A passed period applies to this call only and does not change the configured retention.
        // There is no catch here, so database errors reach the caller.
        var effectiveRetentionPeriod = retentionPeriod ?? _retentionPeriod;
        var cutoffTime = DateTime.UtcNow - effectiveRetentionPeriod;

        _logger.LogInformation("手动触发日志清理 - 删除 {0} 之前的日志", cutoffTime);
        
        var deletedCount = await _logQueryService.CleanupOldLogsAsync(cutoffTime);
        
        _logger.LogInformation("手动日志清理完成 - 删除了 {0} 条过期日志", deletedCount);
        
        return deletedCount;
    }

    /// <summary>
    /// 获取日志统计信息
    /// </summary>
    public async Task<LogCleanupStatistics> GetStatisticsAsync()
    {
        try
        {
            // Two queries run: one over all rows, and one over rows stamped at or before the
            // cutoff.
            var totalStats = await _logQueryService.GetLogStatisticsAsync();
            var cutoffTime = DateTime.UtcNow - _retentionPeriod;
            
            // 获取过期日志统计
            var oldStats = await _logQueryService.GetLogStatisticsAsync(endTime: cutoffTime);
            
            // The totals sum the per-level counts, so an empty table gives 0 for both. Both times
            // are taken from the moment of this call.
            return new LogCleanupStatistics
            {
                TotalLogs = totalStats.Values.Sum(),
                OldLogs = oldStats.Values.Sum(),
                RetentionPeriod = _retentionPeriod,
                NextCleanupTime = DateTime.UtcNow + _cleanupInterval,
                LastCleanupTime = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取日志统计信息失败");
            throw;
        }
    }
}
