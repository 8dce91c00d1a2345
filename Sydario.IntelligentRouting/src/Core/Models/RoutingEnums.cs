namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 路由决策类型
/// </summary>
public enum DecisionType
{
    DirectResponse,
    ErrorHandling
}

/// <summary>
/// 路由结果置信等级
/// </summary>
public enum ConfidenceLevel
{
    Low,
    Medium,
    High
}
