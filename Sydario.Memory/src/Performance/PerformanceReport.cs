namespace Sydario.Memory.Performance;

/// <summary>
/// 性能报告
/// </summary>
public class PerformanceReport
{
    /// <summary>
    /// 报告生成时间
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 报告周期
    /// </summary>
    public TimeSpan ReportPeriod { get; set; }

    /// <summary>
    /// 总体统计
    /// </summary>
    public PerformanceStatistics Overall { get; set; } = new();

    /// <summary>
    /// 操作统计
    /// </summary>
    public Dictionary<string, PerformanceStatistics> OperationStatistics { get; set; } = new();

    /// <summary>
    /// 性能建议
    /// </summary>
    public List<PerformanceRecommendation> Recommendations { get; set; } = new();

    /// <summary>
    /// 性能警告
    /// </summary>
    public List<PerformanceWarning> Warnings { get; set; } = new();

    /// <summary>
    /// 资源使用情况
    /// </summary>
    public SystemResourceUsage ResourceUsage { get; set; } = new();
}
