using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Prompt.Pack;

namespace Sydario.IntelligentRouting.Prompt.Growth;

/// <summary>Outcome of checking a candidate text.</summary>
public enum PromptGateDecision
{
    /// <summary>No candidate, cooldown, or too few samples yet.</summary>
    Wait,
    Promote,
    Reject
}

/// <summary>
/// 提示词晋升闸：候选文本必须结构完整（保留内置文本的全部 {占位符}；路由协议须保留四种 next_action），
/// 且当前版本样本足够、成功率偏低、不在冷却期，才可晋升；晋升后成功率明显低于上一版本则回滚。
/// </summary>
public sealed partial class PromptPromotionGate
{
    private static readonly string[] RouterActions = ["direct_answer", "call_tool", "call_model", "ask_user"];

    private readonly PromptSlotTelemetry _telemetry;
    private readonly IPromptPackService _pack;

    public PromptPromotionGate(PromptSlotTelemetry telemetry, IPromptPackService pack)
    {
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
    }

    /// <summary>Uses needed before a version's success rate is trusted.</summary>
    public int MinSamples { get; init; } = 30;

    /// <summary>Below this success rate an asset is worth a candidate.</summary>
    public double GrowthBelowRate { get; init; } = 0.85;

    /// <summary>How far a new version may fall under its baseline before it is rolled back.</summary>
    public double RollbackMargin { get; init; } = 0.05;

    public TimeSpan Cooldown { get; init; } = TimeSpan.FromDays(7);

    public bool InCooldown(string relativePath) =>
        _pack.ReadMeta(relativePath).CooldownUntil is { } until && until > DateTimeOffset.UtcNow;

    /// <summary>The serving text has enough samples and too many failures, and nothing is pending.</summary>
    public bool NeedsGrowth(string relativePath)
    {
        if (InCooldown(relativePath) || !string.IsNullOrWhiteSpace(_pack.GetRawTemplate(relativePath, PromptSlot.Candidate)))
            return false;
        var stats = _telemetry.GetStats(relativePath);
        return stats.Uses >= MinSamples && stats.SuccessRate < GrowthBelowRate;
    }

    public PromptGateDecision EvaluateCandidate(string relativePath)
    {
        var candidate = _pack.GetRawTemplate(relativePath, PromptSlot.Candidate);
        if (string.IsNullOrWhiteSpace(candidate))
            return PromptGateDecision.Wait;
        if (!IsStructurallyValid(relativePath, candidate))
            return PromptGateDecision.Reject;
        if (InCooldown(relativePath))
            return PromptGateDecision.Wait;

        var stats = _telemetry.GetStats(relativePath);
        if (stats.Uses < MinSamples)
            return PromptGateDecision.Wait;
        // A serving text that already works well is kept; the candidate has no reason to replace it.
        return stats.SuccessRate < GrowthBelowRate ? PromptGateDecision.Promote : PromptGateDecision.Reject;
    }

    /// <summary>The promoted version has enough samples and does clearly worse than the one before.</summary>
    public bool ShouldRollback(string relativePath)
    {
        var meta = _pack.ReadMeta(relativePath);
        if (meta.ActiveVersion <= 0 || meta.PromotedAt == null)
            return false;
        var stats = _telemetry.GetStats(relativePath);
        return stats.BaselineRate is { } baseline
               && stats.Uses >= MinSamples
               && stats.SuccessRate < baseline - RollbackMargin;
    }

    /// <summary>Keeps every placeholder of the built-in text; a router contract keeps its actions.</summary>
    public bool IsStructurallyValid(string relativePath, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var builtIn = _pack.GetBuiltInTemplate(relativePath);
        if (builtIn.Length > 0 && text.Length < builtIn.Length / 4)
            return false;

        foreach (Match m in Placeholder().Matches(builtIn))
        {
            if (!text.Contains(m.Value, StringComparison.Ordinal))
                return false;
        }

        if (relativePath.Contains(".router_protocol.", StringComparison.OrdinalIgnoreCase))
        {
            if (!text.Contains("next_action", StringComparison.Ordinal))
                return false;
            if (RouterActions.Any(a => !text.Contains(a, StringComparison.Ordinal)))
                return false;
        }

        return true;
    }

    /// <summary>{Name} not written as {{Name}}.</summary>
    [GeneratedRegex(@"(?<!\{)\{[A-Za-z][A-Za-z0-9_]*\}(?!\})")]
    private static partial Regex Placeholder();
}
