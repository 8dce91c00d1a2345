namespace Sydario.Memory.Performance;

/// <summary>
/// 某类操作（或全部操作）的性能统计
/// </summary>
public class PerformanceStatistics
{
    public string OperationType { get; set; } = string.Empty;
    public long TotalOperations { get; set; }
    public long SuccessfulOperations { get; set; }
    public long FailedOperations { get; set; }
    public double AverageResponseTimeMs { get; set; }
    public double MinResponseTimeMs { get; set; }
    public double MaxResponseTimeMs { get; set; }
    public double P95ResponseTimeMs { get; set; }
    public double P99ResponseTimeMs { get; set; }
    public double OperationsPerSecond { get; set; }
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    public Dictionary<string, long> ResponseTimeDistribution { get; set; } = new();
    public Dictionary<string, long> ErrorDistribution { get; set; } = new();

    /// <summary>成功率（0-1）；尚无操作时为 1。</summary>
    public double SuccessRate => TotalOperations == 0 ? 1.0 : (double)SuccessfulOperations / TotalOperations;
}

/// <summary>
/// 性能建议
/// </summary>
public class PerformanceRecommendation
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public PerformancePriority Priority { get; set; }
    public string ExpectedImprovement { get; set; } = string.Empty;
}

/// <summary>
/// 性能警告（实际值越过阈值）
/// </summary>
public class PerformanceWarning
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public PerformanceSeverity Severity { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public double Threshold { get; set; }
    public double ActualValue { get; set; }
}

/// <summary>
/// 系统资源使用情况
/// </summary>
public class SystemResourceUsage
{
    public double CpuUsagePercent { get; set; }
    public long MemoryUsageBytes { get; set; }
    public double MemoryUsagePercent { get; set; }
    public double CacheHitRate { get; set; }
}

/// <summary>
/// 优化前后对比用的性能指标
/// </summary>
public class PerformanceMetrics
{
    public double AverageResponseTimeMs { get; set; }
    public double Throughput { get; set; }
    public double ErrorRate { get; set; }
    public long MemoryUsageBytes { get; set; }
    public double CacheHitRate { get; set; }
    public double CpuUsagePercent { get; set; }
}

/// <summary>
/// 优化计划中的一条策略
/// </summary>
public class OptimizationStrategy
{
    public OptimizationStrategyType Type { get; set; }
    public string Description { get; set; } = string.Empty;
    public int ExecutionOrder { get; set; }
    public bool Enabled { get; set; } = true;
    public Dictionary<string, object> Parameters { get; set; } = new();
}
