namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 优化建议优先级
/// </summary>
public enum SuggestionPriority
{
    /// <summary>
    /// 低优先级
    /// </summary>
    Low = 0,
    
    /// <summary>
    /// 中优先级
    /// </summary>
    Medium = 1,
    
    /// <summary>
    /// 高优先级
    /// </summary>
    High = 2,
    
    /// <summary>
    /// 关键优先级
    /// </summary>
    Critical = 3
}
