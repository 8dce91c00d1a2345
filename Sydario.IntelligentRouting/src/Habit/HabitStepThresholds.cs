/*
 * Maps each next_action to the minimum confidence a habit decision needs, rising from tool calls
 * up to direct answers, and checks a decision against that bar.
 */
using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Habit;

/// <summary>
/// Habit Step 按 next_action 分流阈值（原则 15；与 HabitSafety 共用）。
/// </summary>
public static class HabitStepThresholds
{
    public const double CallTool = 0.7;
    public const double AskUser = 0.75;
    public const double CallModel = 0.8;
    public const double DirectAnswer = 0.85;

    public static double ForNextAction(string nextAction)
    {
        // Unknown or null actions get the strictest bar, 0.85, the same as direct_answer.
        return (nextAction ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "call_tool" => CallTool,
            "ask_user" or "need_user_input" => AskUser,
            "call_model" => CallModel,
            "direct_answer" => DirectAnswer,
            _ => DirectAnswer
        };
    }

    /// <summary>
    /// A missing confidence counts as 0, so it never meets any threshold.
    /// </summary>
    public static bool MeetsThreshold(RouterDecision decision)
        => (decision.Confidence ?? 0) >= ForNextAction(decision.NextAction);
}
