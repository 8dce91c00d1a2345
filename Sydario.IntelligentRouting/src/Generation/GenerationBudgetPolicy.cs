/*
 * Maps generation budget tiers to and from num_predict values and decides what to do after an
 * empty model reply. ResolveInitial picks the first attempt's think flag and tier. ClassifyEmpty
 * labels the empty result, and DecideRetry turns that label, the tier and the attempt index into
 * the next action. Escalation follows the TryGetNextTier ladder K1→K2→K4→K8→Unlimited, and every
 * member is a stateless static function.
 */
namespace Sydario.IntelligentRouting.Generation;

/// <summary>生成预算与空回复分类。</summary>
public static class GenerationBudgetPolicy
{
    public const int MaxAttemptsPerTurn = 4;

    /// <summary>Unlimited（num_predict=-1）时仅用墙钟兜底。</summary>
    public const int UnlimitedWallClockSeconds = 180;

    /// <summary>粗算：1 中文字约等于 2 token（think 匹配硬限判定用）。</summary>
    public const int ApproxCharsPerToken = 2;

    public static int ToNumPredict(GenBudgetTier tier) => (int)tier;

    /// <summary>
    /// Rounds up to the smallest covering tier: 3000 gives K4, anything above 8192 is clamped to
    /// K8, and 0 or negatives other than -1 fall into K1.
    /// </summary>
    public static GenBudgetTier FromNumPredict(int numPredict) =>
        numPredict switch
        {
            -1 => GenBudgetTier.Unlimited,
            <= 1024 => GenBudgetTier.K1,
            <= 2048 => GenBudgetTier.K2,
            <= 4096 => GenBudgetTier.K4,
            <= 8192 => GenBudgetTier.K8,
            _ => GenBudgetTier.K8,
        };

    /// <summary>
    /// Returns false, with next equal to current, for Unlimited or any value outside the switch,
    /// which ends escalation in DecideRetry.
    /// </summary>
    public static bool TryGetNextTier(GenBudgetTier current, out GenBudgetTier next)
    {
        next = current switch
        {
            GenBudgetTier.K1 => GenBudgetTier.K2,
            GenBudgetTier.K2 => GenBudgetTier.K4,
            GenBudgetTier.K4 => GenBudgetTier.K8,
            GenBudgetTier.K8 => GenBudgetTier.Unlimited,
            _ => current,
        };

        return next != current;
    }

    /// <summary>根据请求意图与深度标记解析首轮 think + 预算。</summary>
    public static (bool Think, GenBudgetTier Tier) ResolveInitial(GenerationBudgetRequest request)
    {
        // Checks run in priority order, so the first matching flag wins: a creative request that
        // also sets ForceThink gets (false, K2).
        if (request.ExplicitLongForm)
        {
            return (
                request.PreferThinkForLongForm,
                GenBudgetTier.Unlimited);
        }

        if (request.IsDeepReasoning
            || string.Equals(request.ReasoningTier, "deep", StringComparison.OrdinalIgnoreCase))
        {
            return (true, GenBudgetTier.K4);
        }

        if (request.IsCreative)
            return (false, GenBudgetTier.K2);

        if (request.ForceThink)
            return (true, GenBudgetTier.K2);

        return (false, GenBudgetTier.K1);
    }

    public static EmptyResponseKind ClassifyEmpty(
        bool thinkEnabled,
        int numPredict,
        int thinkingCharLen,
        string? doneReason = null)
    {
        // A done reason mentioning "length" is treated as quota exhaustion even when think is off
        // or no thinking text exists.
        if (!string.IsNullOrWhiteSpace(doneReason)
            && doneReason.Contains("length", StringComparison.OrdinalIgnoreCase))
            return EmptyResponseKind.LikelyQuotaExhausted;

        if (!thinkEnabled || thinkingCharLen <= 0)
            return EmptyResponseKind.PlainEmpty;

        // 思考消耗接近 num_predict 全量 token 数的 ~55%+ 视为额度耗尽
        var charPerTokenLimit = numPredict * ApproxCharsPerToken;
        // Example: numPredict 1024 gives a 2048-char limit and a threshold of 1126 chars;
        // Unlimited (-1) skips this test because numPredict is not positive.
        if (numPredict > 0
            && thinkingCharLen >= (int)(charPerTokenLimit * 0.55))
            return EmptyResponseKind.LikelyQuotaExhausted;

        // Thinking below the exhaustion threshold but still substantial, e.g. 500 chars at
        // numPredict 1024, lands here.
        if (thinkingCharLen >= 400)
            return EmptyResponseKind.LikelyNoFinalAnswer;

        return EmptyResponseKind.PlainEmpty;
    }

    public static GenRetryDecision DecideRetry(
        bool thinkEnabled,
        GenBudgetTier currentTier,
        EmptyResponseKind kind,
        int attemptIndex,
        int maxAttempts = MaxAttemptsPerTurn)
    {
        // Zero-based: with the default of 4, indexes 0 to 2 may retry and index 3 fails, keeping
        // the current think flag and tier.
        if (attemptIndex + 1 >= maxAttempts)
            return new GenRetryDecision(GenRetryAction.Fail, thinkEnabled, currentTier);

        switch (kind)
        {
            case EmptyResponseKind.LikelyQuotaExhausted:
                if (thinkEnabled)
                {
                    // Think stays on only while the next tier is below Unlimited; from K8 or
                    // Unlimited this falls through to disabling think.
                    if (TryGetNextTier(currentTier, out var upTier) && upTier != GenBudgetTier.Unlimited)
                        return new GenRetryDecision(GenRetryAction.EscalateBudgetSameThink, true, upTier);

                    // Dropping think caps the tier at K8, so an Unlimited think attempt retries at
                    // K8.
                    return new GenRetryDecision(
                        GenRetryAction.DisableThinkAndRetry,
                        false,
                        currentTier == GenBudgetTier.Unlimited ? GenBudgetTier.K8 : currentTier);
                }

                break;

            case EmptyResponseKind.LikelyNoFinalAnswer:
                if (thinkEnabled)
                {
                    var fallbackTier = currentTier;
                    // Low tiers get one more step of room once think is off (K1→K2, K2→K4); K4 and
                    // above are kept.
                    if (fallbackTier is GenBudgetTier.K1 or GenBudgetTier.K2)
                        TryGetNextTier(fallbackTier, out fallbackTier);

                    return new GenRetryDecision(
                        GenRetryAction.DisableThinkAndRetry,
                        false,
                        fallbackTier);
                }

                break;
        }

        // Reached for PlainEmpty and for any kind with think off, and every decision from here on
        // passes think as false; the budget climbs one step per retry until Unlimited, which
        // fails.
        if (currentTier == GenBudgetTier.Unlimited)
            return new GenRetryDecision(GenRetryAction.Fail, false, currentTier);

        if (currentTier == GenBudgetTier.K8)
            return new GenRetryDecision(GenRetryAction.EscalateToUnlimited, false, GenBudgetTier.Unlimited);

        TryGetNextTier(currentTier, out var nextBudget);
        return new GenRetryDecision(GenRetryAction.EscalateBudgetSameThink, false, nextBudget);
    }

    /// <summary>用户是否明确要求长文（收口/网关辅助）。</summary>
    public static bool LooksLikeExplicitLongForm(string? userText)
    {
        if (string.IsNullOrWhiteSpace(userText))
            return false;

        // Plain substring checks; ignoring case only matters for the English phrases.
        return userText.Contains("完整写出", StringComparison.OrdinalIgnoreCase)
               || userText.Contains("不要省略", StringComparison.OrdinalIgnoreCase)
               || userText.Contains("尽量写全", StringComparison.OrdinalIgnoreCase)
               || userText.Contains("长篇", StringComparison.OrdinalIgnoreCase)
               || userText.Contains("写一本", StringComparison.OrdinalIgnoreCase)
               || userText.Contains("全文输出", StringComparison.OrdinalIgnoreCase)
               || userText.Contains("write the full", StringComparison.OrdinalIgnoreCase)
               || userText.Contains("do not truncate", StringComparison.OrdinalIgnoreCase);
    }
}
