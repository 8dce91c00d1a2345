namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 问题严重程度
/// </summary>
public enum IssueSeverity
{
    /// <summary>
    /// 低
    /// </summary>
    Low = 0,
    
    /// <summary>
    /// 中
    /// </summary>
    Medium = 1,
    
    /// <summary>
    /// 高
    /// </summary>
    High = 2,
    
    /// <summary>
    /// 严重
    /// </summary>
    Critical = 3
}
