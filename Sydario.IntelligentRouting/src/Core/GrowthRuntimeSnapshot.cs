/*
 * Carries five in-process growth counters and formats them as a suffix appended to a status line.
 */
namespace Sydario.IntelligentRouting.Core;

/// <summary>进程内成长计数快照（复盘：反射命中 / 工具 / 拒答）。</summary>
public readonly record struct GrowthRuntimeSnapshot(
    long ReflexHits,
    long ReflexBlocked,
    long ToolCalls,
    long LlmFallbacks,
    long FactRefuse)
{
    public string ToStatusSuffix()
    {
        // Returns empty unless some counter is positive, so a quiet session adds nothing to the
        // status line.
        if (ReflexHits <= 0 && ReflexBlocked <= 0 && ToolCalls <= 0 && LlmFallbacks <= 0 && FactRefuse <= 0)
            return string.Empty;
        return $" · 成长 反射{ReflexHits}/拦{ReflexBlocked} 工具{ToolCalls} LLM{LlmFallbacks} 拒答{FactRefuse}";
    }
}
