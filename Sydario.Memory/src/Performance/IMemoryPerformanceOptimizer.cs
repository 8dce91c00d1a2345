namespace Sydario.Memory.Performance;

/// <summary>
/// 记忆性能优化器接口
/// </summary>
public interface IMemoryPerformanceOptimizer
{
    /// <summary>
    /// 分析性能数据并建议优化策略
    /// </summary>
    /// <param name="report">性能报告</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>优化方案</returns>
    Task<OptimizationPlan> AnalyzeAndOptimizeAsync(PerformanceReport report, CancellationToken cancellationToken = default);

    /// <summary>
    /// 执行优化方案
    /// </summary>
    /// <param name="plan">优化方案</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>优化结果</returns>
    Task<OptimizationResult> ExecuteOptimizationAsync(OptimizationPlan plan, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取优化状态
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>优化状态</returns>
    Task<OptimizationStatus> GetOptimizationStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 启用自动优化
    /// </summary>
    /// <param name="enabled">是否启用</param>
    void SetAutoOptimization(bool enabled);

    /// <summary>
    /// 设置优化阈值
    /// </summary>
    /// <param name="thresholds">阈值配置</param>
    void SetOptimizationThresholds(OptimizationThresholds thresholds);
}

/// <summary>
/// 优化策略类型
/// </summary>
public enum OptimizationStrategyType
{
    /// <summary>
    /// 缓存优化
    /// </summary>
    CacheOptimization,

    /// <summary>
    /// 查询优化
    /// </summary>
    QueryOptimization,

    /// <summary>
    /// 批处理优化
    /// </summary>
    BatchProcessing,

    /// <summary>
    /// 并行处理
    /// </summary>
    ParallelProcessing,

    /// <summary>
    /// 内存优化
    /// </summary>
    MemoryOptimization,

    /// <summary>
    /// 连接池优化
    /// </summary>
    ConnectionPooling,

    /// <summary>
    /// 索引优化
    /// </summary>
    IndexOptimization,

    /// <summary>
    /// 压缩优化
    /// </summary>
    Compression,

    /// <summary>
    /// 预加载优化
    /// </summary>
    Preloading,

    /// <summary>
    /// 清理优化
    /// </summary>
    Cleanup
}

/// <summary>
/// 优化优先级
/// </summary>
public enum OptimizationPriority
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
/// 优化风险级别
/// </summary>
public enum OptimizationRisk
{
    /// <summary>
    /// 低风险
    /// </summary>
    Low,

    /// <summary>
    /// 中等风险
    /// </summary>
    Medium,

    /// <summary>
    /// 高风险
    /// </summary>
    High,

    /// <summary>
    /// 关键风险
    /// </summary>
    Critical
}

/// <summary>
/// 优化状态
/// </summary>
public enum OptimizationStatus
{
    /// <summary>
    /// 待执行
    /// </summary>
    Pending,

    /// <summary>
    /// 执行中
    /// </summary>
    InProgress,

    /// <summary>
    /// 已完成
    /// </summary>
    Completed,

    /// <summary>
    /// 失败
    /// </summary>
    Failed,

    /// <summary>
    /// 已取消
    /// </summary>
    Cancelled
}
