namespace Sydario.Logging.Models;

/// <summary>
/// 健康检查日志条目
/// </summary>
public class HealthCheckLogEntry : LogEntry
{
    /// <summary>
    /// 服务名称
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;
    
    /// <summary>
    /// 检查类型
    /// </summary>
    public string CheckType { get; set; } = string.Empty;
    
    /// <summary>
    /// 检查持续时间
    /// </summary>
    public TimeSpan Duration { get; set; }
    
    /// <summary>
    /// 是否健康
    /// </summary>
    public bool IsHealthy { get; set; }
    
    /// <summary>
    /// 检查结果详情
    /// </summary>
    public string Details { get; set; } = string.Empty;
    
    /// <summary>
    /// 检查指标
    /// </summary>
    public Dictionary<string, object> Metrics { get; set; } = new();

    public HealthCheckLogEntry()
    {
        // The category is set on construction so that every health-check entry is tagged
        // HealthCheck.
        Category = LogCategory.HealthCheck;
    }

    /// <summary>
    /// 转换为文本格式
    /// </summary>
    public override string ToText()
    {
        // This ToText overrides LogEntry.ToText. A call through a LogEntry
        // reference uses this format, which includes the service and health status.
        var result = $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level}] [{Category}] {Module}: {ServiceName} {CheckType} - {(IsHealthy ? "健康" : "异常")} ({Duration.TotalMilliseconds:F0}ms)";
        
        if (!string.IsNullOrEmpty(Details))
            result += $" | {Details}";
            
        if (!string.IsNullOrEmpty(OperationId))
            result += $" | OperationId: {OperationId}";
            
        return result;
    }
}
