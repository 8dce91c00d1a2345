namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 优化类型
/// </summary>
public enum OptimizationType
{
    /// <summary>
    /// 性能优化
    /// </summary>
    Performance = 0,
    
    /// <summary>
    /// 可靠性优化
    /// </summary>
    Reliability = 1,
    
    /// <summary>
    /// 资源优化
    /// </summary>
    ResourceUsage = 2,
    
    /// <summary>
    /// 可维护性优化
    /// </summary>
    Maintainability = 3
}
