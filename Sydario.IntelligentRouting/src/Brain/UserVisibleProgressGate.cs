/*
 * Decides whether a routing decision earns a user-visible progress bubble, and which text that
 * bubble shows. A decision qualifies when it calls the model, or when it schedules a tool counted
 * as slow by the local set or by BehaviorTrajectoryBuilder. The router's own progress text is
 * preferred once it has been sanitized, and a ToolChainUserHint sentence is the fallback.
 */
using Sydario.IntelligentRouting.Behavior;
using Sydario.IntelligentRouting.Prompt;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>低频工具点名单与用户可见进度气泡的判定。</summary>
public static class UserVisibleProgressGate
{
    private static readonly HashSet<string> SlowTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "ollama_inference",
        "shell_command",
    };

    public static bool IsSlowTool(string? toolName)
        => !string.IsNullOrWhiteSpace(toolName)
           && (SlowTools.Contains(toolName) || BehaviorTrajectoryBuilder.IsSlowTool(toolName));

    /// <summary>解析本轮路由可追加的用户可见气泡。</summary>
    public static bool TryResolve(RouterDecision? decision, out string? text)
    {
        // Every false return leaves text as the empty string, not null.
        text = string.Empty;
        if (decision == null)
        {
            return false;
        }

        var nextAction = (decision.NextAction ?? string.Empty).Trim().ToLowerInvariant();
        // Only the first slow tool call supplies the fallback text.
        var slowTool = decision.ToolCalls?.FirstOrDefault(tc => IsSlowTool(tc.Tool));
        var shouldEvaluate = nextAction == "call_model" || slowTool != null;

        // A missing policy means if_slow. Any value other than never, always or if_slow ends in
        // false.
        var policy = (decision.ProgressPolicy ?? "if_slow").Trim().ToLowerInvariant();
        if (policy == "never" && shouldEvaluate)
        {
            // 把 never 视为非法值，按 if_slow 兜底（mini 路由可能误用）。
            policy = "if_slow";
        }

        if (policy == "never")
        {
            return false;
        }

        // always still needs a candidate: with no usable router text and neither call_model nor a
        // slow tool, it returns false.
        if (policy == "always" || (policy == "if_slow" && shouldEvaluate))
        {
            var candidate = AssistantTextSanitizer.StripLeakedStyleMarkers(decision.UserVisibleProgress);
            if (AssistantTextSanitizer.IsJunkBubbleText(candidate))
            {
                candidate = null;
            }

            if (string.IsNullOrWhiteSpace(candidate))
            {
                if (nextAction == "call_model")
                {
                    // 仅在模型确实要算时给一句兜底。
                    candidate = string.Equals(
                        decision.ModelCall?.ModelType,
                        "reasoning_model",
                        StringComparison.OrdinalIgnoreCase)
                        ? "让我先仔细想一下。"
                        : ToolChainUserHint.ForUserVisibleModelCall();
                }
                else if (slowTool != null)
                {
                    candidate = ToolChainUserHint.ForUserVisibleProgress(slowTool.Tool, slowTool.Params);
                }
                else
                {
                    return false;
                }
            }

            // The fallback text is checked here as well. Example: NextAction "Call_Model", no
            // policy, blank progress text and ModelType "reasoning_model" yield the reasoning
            // sentence, trimmed.
            if (string.IsNullOrWhiteSpace(candidate) || AssistantTextSanitizer.IsJunkBubbleText(candidate))
            {
                return false;
            }

            text = candidate.Trim();
            return true;
        }

        return false;
    }
}
