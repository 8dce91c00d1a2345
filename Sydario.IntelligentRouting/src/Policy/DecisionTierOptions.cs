namespace Sydario.IntelligentRouting.Policy;

/// <summary>
/// 分级决策短路（路由纵深防护）：启用开关与各层接受阈值。
/// 某层给出的决策置信度达到该层阈值即短路，不再进入更重的下一层。
/// </summary>
public sealed class DecisionTierOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>L0 (rules / templates) accepted at or above this confidence.</summary>
    public double L0AcceptConfidence { get; set; } = 0.95;

    /// <summary>L1 (fast router prompt) accepted at or above this confidence.</summary>
    public double L1AcceptConfidence { get; set; } = 0.75;

    /// <summary>L2 (full router with tools) accepted at or above this confidence; below it goes to L3.</summary>
    public double L2AcceptConfidence { get; set; } = 0.6;

    /// <summary>The accept threshold of a tier; L3 accepts everything.</summary>
    public double AcceptConfidence(DecisionTier tier) => tier switch
    {
        DecisionTier.L0 => L0AcceptConfidence,
        DecisionTier.L1 => L1AcceptConfidence,
        DecisionTier.L2 => L2AcceptConfidence,
        _ => 0.0
    };

    /// <summary>True when a decision at this tier may end the cascade.</summary>
    public bool Accepts(DecisionTier tier, double? confidence) =>
        !Enabled || (confidence ?? 0) >= AcceptConfidence(tier);
}
