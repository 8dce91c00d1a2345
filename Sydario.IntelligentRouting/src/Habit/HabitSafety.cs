/*
 * Guards the habit fast path with two checks. One rejects inputs classified as external realtime
 * outright. The other vets a parsed RouterDecision against the input and the turn context. Direct
 * answers are the most restricted: they pass only when no fact goal is open, the turn is not
 * multi-fact, and time-sensitive questions already have intermediate signals.
 */
using System.Text.Json;
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.Goals;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.ModelTraining.Services;

namespace Sydario.IntelligentRouting.Habit;

/// <summary>
/// Habit 路径安全闸（原则 15）：拒绝关系守则禁止直答的动态事实 direct_answer。
/// </summary>
public static class HabitSafety
{
    /// <summary>
    /// Returns a reason string rather than a bool so callers can log it; null means the input is
    /// not blocked.
    /// </summary>
    public static string? GetHardBlockReason(string userInput)
    {
        return CapabilityIntentClassifier.Classify(userInput ?? string.Empty) is CapabilityClass.ExternalRealtime
            ? "external_realtime"
            : null;
    }

    /// <summary>
    /// 安全闸：拒绝凭空 direct_answer；动态信号先经 date_resolve 等工具再合成。
    /// </summary>
    public static bool IsDecisionAllowed(string userInput, RouterDecision decision, ThinkingContext context)
    {
        // Normalised so that " Direct_Answer " matches "direct_answer"; a null action matches no
        // branch and is refused.
        var action = (decision.NextAction ?? string.Empty).Trim().ToLowerInvariant();
        var capability = CapabilityIntentClassifier.Classify(userInput ?? string.Empty);

        if (action == "call_tool")
        {
            // A tool step with a null or empty tool-call list is refused.
            return decision.ToolCalls is { Count: > 0 };
        }

        if (action == "direct_answer")
        {
            if (MultiGoalTracker.HasUnresolvedFactGoals(context))
                return false;

            if (MultiGoalDecomposer.IsMultiFactGoal(context.TurnGoals))
                return false;

            if (capability is CapabilityClass.TemporalRecall && !context.HasIntermediateSignals)
                return false;

            if (SystemClockIntent.IsCurrentDateTimeQuery(userInput) ||
                RelativeDateIntent.IsPureRelativeDateCalculation(userInput))
            {
                if (!context.HasIntermediateSignals)
                    return false;
            }

            // Without tool output, the answer text is wrapped in the same {"direct_answer": ...}
            // JSON shape the filter inspects, and the decision is refused if that text reads like
            // a dynamic fact.
            if (!context.HasIntermediateSignals)
            {
                var probe = JsonSerializer.Serialize(new { direct_answer = decision.DirectAnswer ?? string.Empty });
                if (DynamicFactSampleFilter.DirectAnswerLooksLikeDynamicFact(probe))
                    return false;
            }

            return !string.IsNullOrWhiteSpace(decision.DirectAnswer);
        }

        // Both spellings of the ask action need a non-blank question.
        if (action is "ask_user" or "need_user_input")
            return !string.IsNullOrWhiteSpace(decision.AskUser);

        if (action == "call_model")
            return true;

        // Any other action, including an unknown one, is refused.
        return false;
    }
}
