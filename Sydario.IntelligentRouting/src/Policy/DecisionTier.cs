namespace Sydario.IntelligentRouting.Policy;

/// <summary>
/// 路由决策层级 L0–L3（ToString 与 Behavior.PathTiers 的名称对齐）
/// </summary>
public enum DecisionTier
{
    L0,
    L1,
    L2,
    L3
}
