/*
 * Cleans up logs in the background. After a two-minute startup delay it deletes database log rows
 * and shell-log files older than the retention window, then waits for the interval and repeats
 * until the host stops. A failed pass is logged and the loop keeps going.
 */
using Sydario.App.Configuration;
using Sydario.Logging.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Sydario.App.Services;

/// <summary>
/// 定期清理旧日志（PostgreSQL logs 表 + shell-logs 磁盘文件）。
/// 默认保留最近 15 天，避免日志无限膨胀占满磁盘。
/// </summary>
public sealed class LogRetentionBackgroundService : BackgroundService
{
    private readonly LogQueryService _logQuery;
    private readonly ISydarioDataPaths _paths;
    private readonly ILogger<LogRetentionBackgroundService> _logger;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _retention;

    public LogRetentionBackgroundService(
        LogQueryService logQuery,
        ISydarioDataPaths paths,
        ILogger<LogRetentionBackgroundService> logger,
        TimeSpan? interval = null,
        TimeSpan? retention = null)
    {
        _logQuery = logQuery;
        _paths = paths;
        _logger = logger;
        // By default it runs one pass a day and keeps 15 days of logs. Both values can be
        // overridden through the constructor.
        _interval = interval ?? TimeSpan.FromHours(24);
        _retention = retention ?? TimeSpan.FromDays(15);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "日志保留清理已启动：间隔 {Interval}，保留 {Retention}",
            _interval,
            _retention);

        try
        {
            // A stop requested during this initial delay ends the service without any cleanup.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Errors from one pass are logged and do not end the loop. Only a cancellation during the
        // wait ends it.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "日志保留清理失败");
            }

            try
            {
                await Task.Delay(_interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task<int> RunOnceAsync(CancellationToken cancellationToken = default)
    {
        // With the default 15-day retention, a run at noon UTC removes anything last written
        // before noon UTC fifteen days earlier.
        var cutoff = DateTime.UtcNow - _retention;

        var dbDeleted = await _logQuery.CleanupOldLogsAsync(cutoff).ConfigureAwait(false);
        var fileDeleted = CleanupShellLogs(cutoff);

        _logger.LogInformation(
            "日志清理完成：PG 删除 {Pg} 条（早于 {Cutoff:o}），shell-logs 删除 {Shell} 个文件",
            dbDeleted,
            cutoff,
            fileDeleted);

        // The return value adds the deleted database rows and deleted files into one count.
        return dbDeleted + fileDeleted;
    }

    private int CleanupShellLogs(DateTime cutoffUtc)
    {
        var dir = _paths.ShellLogsDir;
        if (!Directory.Exists(dir))
            return 0;

        var deleted = 0;
        // Only top-level .log files are checked, by their last write time in UTC. A file that
        // cannot be read or deleted is skipped and tried again on the next pass.
        foreach (var file in Directory.EnumerateFiles(dir, "*.log"))
        {
            try
            {
                var last = File.GetLastWriteTimeUtc(file);
                if (last < cutoffUtc)
                {
                    File.Delete(file);
                    deleted++;
                }
            }
            catch
            {
                // ignore per-file errors
            }
        }

        return deleted;
    }
}
