namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 上下文深度决策：本轮是否需要比默认窗口更多的历史。
/// </summary>
public sealed class ContextDecision
{
    /// <summary>True when the default history window is not enough for this input.</summary>
    public bool NeedMoreHistory { get; set; }

    /// <summary>Turns of history wanted; 0 when no more is needed.</summary>
    public int TurnCount { get; set; }

    /// <summary>Messages of history wanted; 0 when no more is needed.</summary>
    public int MessageCount { get; set; }

    /// <summary>Why the decision was taken (logged).</summary>
    public string Reason { get; set; } = string.Empty;
}
