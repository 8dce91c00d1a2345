namespace Sydario.Memory.Performance;

/// <summary>
/// 记忆性能监控器接口
/// </summary>
public interface IMemoryPerformanceMonitor
{
    /// <summary>
    /// 开始记录操作
    /// </summary>
    /// <param name="operationType">操作类型</param>
    /// <param name="operationId">操作ID</param>
    void StartOperation(string operationType, string operationId);

    /// <summary>
    /// 结束记录操作
    /// </summary>
    /// <param name="operationType">操作类型</param>
    /// <param name="operationId">操作ID</param>
    /// <param name="success">是否成功</param>
    void EndOperation(string operationType, string operationId, bool success = true);

    /// <summary>
    /// 记录一次已完成的操作
    /// </summary>
    /// <param name="operationType">操作类型</param>
    /// <param name="duration">耗时</param>
    /// <param name="success">是否成功</param>
    /// <param name="metadata">元数据</param>
    void RecordOperation(string operationType, TimeSpan duration, bool success = true, object? metadata = null);

    /// <summary>
    /// 获取性能统计
    /// </summary>
    /// <param name="operationType">操作类型（可选）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>性能统计</returns>
    Task<PerformanceStatistics> GetStatisticsAsync(string? operationType = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取性能报告
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>性能报告</returns>
    Task<PerformanceReport> GetPerformanceReportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 重置统计数据
    /// </summary>
    void ResetStatistics();
}

/// <summary>
/// 记忆性能优化优先级
/// </summary>
public enum PerformancePriority
{
    /// <summary>
    /// 低优先级
    /// </summary>
    Low,

    /// <summary>
    /// 中等优先级
    /// </summary>
    Medium,

    /// <summary>
    /// 高优先级
    /// </summary>
    High,

    /// <summary>
    /// 关键优先级
    /// </summary>
    Critical
}

/// <summary>
/// 性能问题严重程度
/// </summary>
public enum PerformanceSeverity
{
    /// <summary>
    /// 信息
    /// </summary>
    Info,

    /// <summary>
    /// 警告
    /// </summary>
    Warning,

    /// <summary>
    /// 错误
    /// </summary>
    Error,

    /// <summary>
    /// 严重
    /// </summary>
    Critical
}
