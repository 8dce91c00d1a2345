/*
 * Types for choosing a model call's generation budget and think setting, and for retrying when the
 * reply body comes back empty. An empty body is classed by its likely cause, and a retry decision
 * pairs an action with the think flag and tier for the next attempt. GenerationBudgetRequest
 * carries the inputs used to choose the first attempt.
 */
namespace Sydario.IntelligentRouting.Generation;

/// <summary>
/// 生成预算档位；值即 num_predict（-1 为不限）。
/// </summary>
public enum GenBudgetTier
{
    /// <summary>
    /// Compared by value, Unlimited (-1) sorts below K1 (1024).
    /// </summary>
    Unlimited = -1,
    K1 = 1024,
    K2 = 2048,
    K4 = 4096,
    K8 = 8192
}

/// <summary>
/// 空正文的成因分类
/// </summary>
public enum EmptyResponseKind
{
    PlainEmpty,
    LikelyQuotaExhausted,
    LikelyNoFinalAnswer
}

/// <summary>
/// 空正文后的重试动作
/// </summary>
public enum GenRetryAction
{
    Fail,
    EscalateBudgetSameThink,
    DisableThinkAndRetry,
    EscalateToUnlimited
}

/// <summary>
/// 重试决定：动作与下一次尝试的 think / 档位。
/// </summary>
public sealed record GenRetryDecision(GenRetryAction Action, bool Think, GenBudgetTier Tier);

/// <summary>
/// 首轮 think 与预算的解析输入。
/// </summary>
public sealed class GenerationBudgetRequest
{
    /// <summary>
    /// Parameter names differ from the properties: reasoningModelDefaultThink becomes ForceThink,
    /// longFormIntent becomes ExplicitLongForm, and isThinkingModel becomes PreferThinkForLongForm.
    /// </summary>
    public GenerationBudgetRequest(
        bool creative,
        bool deepReasoningModel,
        string? routerReasoningTier,
        bool reasoningModelDefaultThink,
        bool longFormIntent,
        bool isThinkingModel)
    {
        IsCreative = creative;
        IsDeepReasoning = deepReasoningModel;
        ReasoningTier = routerReasoningTier;
        ForceThink = reasoningModelDefaultThink;
        ExplicitLongForm = longFormIntent;
        PreferThinkForLongForm = isThinkingModel;
    }

    /// <summary>创作类请求。</summary>
    public bool IsCreative { get; }

    /// <summary>目标为深度推理模型。</summary>
    public bool IsDeepReasoning { get; }

    /// <summary>路由脑给出的推理档（"deep" 等）。</summary>
    public string? ReasoningTier { get; }

    /// <summary>模型默认开启 think。</summary>
    public bool ForceThink { get; }

    /// <summary>用户明确要长文。</summary>
    public bool ExplicitLongForm { get; }

    /// <summary>长文时是否保留 think（思考型模型）。</summary>
    public bool PreferThinkForLongForm { get; }
}
