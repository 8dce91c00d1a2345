/*
 * Decides per turn whether reasoning moves to the deep tier and, if it does, rewrites the router
 * decision. It can redirect the decision to a reasoning model or turn on thinking for
 * ollama_inference tool calls. It writes the tier and budget hint into the shared ThinkingContext
 * and logs the outcome.
 */
using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Core.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Prompt.Reasoning;

/// <summary>4.7.1 Deep Reasoning Tier — 在 Prompt.Reasoning Domain 内升级为 deep 档位。</summary>
public sealed class ReasoningEscalator : IReasoningEscalator
{
    private readonly IWslContainerdLogger _logger;

    public ReasoningEscalator(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns true whenever the deep tier is chosen, even if the decision itself is left
    /// unchanged. A null decision returns false without touching the context.
    /// </summary>
    public bool TryEscalate(RouterDecision? decision, string? userText, ThinkingContext context)
    {
        if (decision is null)
            return false;

        var force = ChatTurnContextKeys.IsTruthy(context.UserInput?.Context, "force_deep_reasoning");
        var explicitDeep = ExplicitDeepPhrase.IsMatch(userText ?? string.Empty);
        // Evidence is the character count of the working summary plus the model output. For
        // example, 2000 + 600 = 2600, which passes the 2500 threshold below.
        var evidenceLen = (context.WorkingSummary ?? string.Empty).Length + (context.ModelOutput ?? string.Empty).Length;
        var toolCount = context.ToolResults?.Count ?? 0;

        var shouldDeep = force || explicitDeep || evidenceLen > 2500 || toolCount >= 3;
        if (!shouldDeep)
        {
            // Standard is only a default and never overwrites a tier that is already set.
            context.ReasoningTier ??= "standard";
            return false;
        }

        // A forced or explicitly requested deep turn always gets the 4k hint; otherwise an
        // existing hint is kept.
        context.ReasoningTier = "deep";
        if (force || explicitDeep)
            context.GenBudgetHint = "4k";
        else if (string.IsNullOrWhiteSpace(context.GenBudgetHint))
            context.GenBudgetHint = "4k";

        // The original action is captured before any rewrite, and both checks below compare
        // against it.
        var action = decision.NextAction ?? string.Empty;
        var shouldCallModel = force
            || string.Equals(action, "call_model", StringComparison.OrdinalIgnoreCase)
            || (string.Equals(action, "direct_answer", StringComparison.OrdinalIgnoreCase)
                && (force || LooksComplex(userText, context)));

        if (shouldCallModel)
        {
            // Forcing turns a direct answer, a question to the user or an empty action into a
            // model call and drops their text.
            if (force && (string.Equals(action, "direct_answer", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(action, "ask_user", StringComparison.OrdinalIgnoreCase)
                          || string.IsNullOrWhiteSpace(action)))
            {
                decision.NextAction = "call_model";
                decision.DirectAnswer = null;
                decision.AskUser = null;
            }

            if (string.Equals(decision.NextAction, "call_model", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "call_model", StringComparison.OrdinalIgnoreCase))
            {
                decision.NextAction = "call_model";
                decision.DirectAnswer = null;
                // An existing Reason or PromptGuide is kept; the guide otherwise falls back to the
                // user text, then the input content.
                decision.ModelCall ??= new ModelCallRequest();
                decision.ModelCall.ModelType = "reasoning_model";
                decision.ModelCall.Reason = string.IsNullOrWhiteSpace(decision.ModelCall.Reason)
                    ? (force ? "force_deep_reasoning" : "reasoning_escalator: deep tier")
                    : decision.ModelCall.Reason;
                if (string.IsNullOrWhiteSpace(decision.ModelCall.PromptGuide))
                    decision.ModelCall.PromptGuide = userText ?? context.UserInput?.Content ?? string.Empty;
            }
        }

        if (string.Equals(action, "call_tool", StringComparison.OrdinalIgnoreCase))
        {
            if (decision.ToolCalls?.Any(tc => string.Equals(tc.Tool, "ollama_inference", StringComparison.OrdinalIgnoreCase)) == true)
            {
                foreach (var tc in decision.ToolCalls)
                {
                    if (!string.Equals(tc.Tool, "ollama_inference", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Think is always set to true, while an existing max_tokens value is left as
                    // it is.
                    tc.Params ??= new Dictionary<string, object?>();
                    tc.Params["think"] = true;
                    tc.Params.TryAdd("max_tokens", 4096);
                }
            }
        }

        _logger.LogInformation(
            "reasoning_tier={Tier} force={Force} explicit={Explicit} evidence_len={EvidenceLen} tool_count={ToolCount} action={Action}",
            context.ReasoningTier,
            force,
            explicitDeep,
            evidenceLen,
            toolCount,
            decision.NextAction ?? string.Empty);

        return true;
    }

    /// <summary>
    /// Input counts as complex above 400 characters or when the context reports intermediate
    /// signals.
    /// </summary>
    private static bool LooksComplex(string? userText, ThinkingContext context)
    {
        if ((userText ?? string.Empty).Length > 400)
            return true;
        return context.HasIntermediateSignals;
    }

    private static readonly Regex ExplicitDeepPhrase = new(
        @"仔细想|认真分析|一步步|deep\s*think|step\s*by\s*step",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
