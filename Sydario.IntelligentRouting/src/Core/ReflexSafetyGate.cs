/*
 * Decides whether a user message must skip reflex short-circuiting. Only messages that the
 * capability classifier marks as external realtime get a reason, and blank input never does.
 */
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.Reflex;

namespace Sydario.IntelligentRouting.Core;

/// <summary>
/// 反射短路安全闸门：避免条件反射把「实时外部数据」类请求臆断成 direct_answer（值线：来源/Habit）。
/// </summary>
public static class ReflexSafetyGate
{
    /// <summary>返回非空则禁止反射直出（进入完整路由/工具/原理引导）。</summary>
    public static string? GetSkipReason(string? userInput)
    {
        var raw = (userInput ?? string.Empty).Trim();
        // Blank input passes without calling the classifier.
        if (raw.Length == 0) return null;

        // The trimmed text is classified, so surrounding whitespace never changes the result.
        if (CapabilityIntentClassifier.Classify(raw) == CapabilityClass.ExternalRealtime)
            return "external_realtime";

        return null;
    }

    /// <summary>兼容旧名 → <see cref="GetSkipReason"/>。</summary>
    public static bool ShouldSkipReflex(string? userInput)
        => GetSkipReason(userInput) != null;

    /// <summary>是否适用反射模板执行。</summary>
    public static bool IsTemplateEligibleIntent(string? userInput)
        => ReflexTemplateExecutor.IsTemplateEligible(userInput);
}
