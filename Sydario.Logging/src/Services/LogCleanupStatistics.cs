/*
 * Carries the counts, retention and times returned by LogCleanupService.GetStatisticsAsync, as
 * data only.
 */
namespace Sydario.Logging.Services;

/// <summary>
/// 日志清理统计信息
/// </summary>
public class LogCleanupStatistics
{
    public int TotalLogs { get; set; }
    public int OldLogs { get; set; }
    public TimeSpan RetentionPeriod { get; set; }
    public DateTime NextCleanupTime { get; set; }
    public DateTime LastCleanupTime { get; set; }
}
