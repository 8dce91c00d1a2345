namespace Sydario.Memory.Monitoring;

/// <summary>
/// 告警统计
/// </summary>
public class AlertStatistics
{
    /// <summary>
    /// 总告警数
    /// </summary>
    public long TotalAlerts { get; set; }

    /// <summary>
    /// 按类型统计的告警数
    /// </summary>
    public Dictionary<AlertType, long> AlertsByType { get; set; } = new();

    /// <summary>
    /// 按严重级别统计的告警数
    /// </summary>
    public Dictionary<AlertSeverity, long> AlertsBySeverity { get; set; } = new();

    /// <summary>
    /// 活跃告警数
    /// </summary>
    public long ActiveAlerts { get; set; }

    /// <summary>
    /// 已确认告警数
    /// </summary>
    public long AcknowledgedAlerts { get; set; }

    /// <summary>
    /// 已解决告警数
    /// </summary>
    public long ResolvedAlerts { get; set; }

    /// <summary>
    /// 平均解决时间
    /// </summary>
    public TimeSpan AverageResolutionTime { get; set; }

    /// <summary>
    /// 平均确认时间
    /// </summary>
    public TimeSpan AverageAcknowledgmentTime { get; set; }

    /// <summary>
    /// 最后更新时间
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
