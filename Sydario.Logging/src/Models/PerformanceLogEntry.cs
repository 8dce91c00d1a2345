namespace Sydario.Logging.Models;

/// <summary>
/// 性能日志条目
/// </summary>
public class PerformanceLogEntry : LogEntry
{
    /// <summary>
    /// 操作名称
    /// </summary>
    public string OperationName { get; set; } = string.Empty;
    
    /// <summary>
    /// 持续时间
    /// </summary>
    public TimeSpan Duration { get; set; }
    
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool IsSuccess { get; set; }
    
    /// <summary>
    /// 性能指标
    /// </summary>
    public Dictionary<string, object> Metrics { get; set; } = new();
    
    /// <summary>
    /// 资源使用情况
    /// </summary>
    public Dictionary<string, object> ResourceUsage { get; set; } = new();

    public PerformanceLogEntry()
    {
        // The category is fixed as Performance here, whatever the caller sets before logging.
        Category = LogCategory.Performance;
    }

    /// <summary>
    /// 转换为文本格式
    /// </summary>
    public override string ToText()
    {
        // This overrides LogEntry.ToText the same way the health-check entry does. Duration is rounded
        // to whole milliseconds, so 12.6 ms shows as 13ms.
        var result = $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level}] [{Category}] {Module}: {OperationName} - {(IsSuccess ? "成功" : "失败")} ({Duration.TotalMilliseconds:F0}ms)";
        
        if (!string.IsNullOrEmpty(OperationId))
            result += $" | OperationId: {OperationId}";
            
        if (Metrics.Count > 0)
        {
            // Each value is printed with its ToString, and keys keep the dictionary's order.
            var metricsText = string.Join(", ", Metrics.Select(m => $"{m.Key}={m.Value}"));
            result += $" | Metrics: {metricsText}";
        }
        
        if (ResourceUsage.Count > 0)
        {
            var resourceText = string.Join(", ", ResourceUsage.Select(r => $"{r.Key}={r.Value}"));
            result += $" | Resources: {resourceText}";
        }
            
        return result;
    }
}
