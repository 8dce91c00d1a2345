namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 性能问题类型
/// </summary>
public enum PerformanceIssueType
{
    /// <summary>
    /// 高失败率
    /// </summary>
    HighFailureRate = 0,
    
    /// <summary>
    /// 执行时间慢
    /// </summary>
    SlowExecution = 1,
    
    /// <summary>
    /// 执行时间不稳定
    /// </summary>
    HighVariance = 2,
    
    /// <summary>
    /// 资源使用过高
    /// </summary>
    ResourceUsage = 3
}
