/*
 * Keeps the per-turn goal list on ThinkingContext.TurnGoals and derives progress, prompt text and
 * tool preferences from it. EnsureInitialized must run first: it decomposes the user input once,
 * and the other members treat a null list as having no goals, returning null, false or zeros.
 * SyncFromToolResults and MarkImageGenCompleted set Completed on the shared goal objects in place,
 * so later queries and prompt sections see the progress.
 */
using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Goals;

public static class MultiGoalTracker
{
    public static void EnsureInitialized(ThinkingContext context)
    {
        // A null list means not yet decomposed; an empty list still counts as initialized, so
        // repeated calls neither decompose again nor add the hint twice.
        if (context.TurnGoals != null)
            return;

        var decomposed = MultiGoalDecomposer.Decompose(context.UserInput?.Content);
        context.TurnGoals = decomposed.ToList();
        if (MultiGoalDecomposer.IsMultiFactGoal(context.TurnGoals))
            context.PolicyHints.Add(
                "多目标句：须依次完成事实工具后再合成一条完整回复；禁止只答其中一个子问题就结束。");
    }

    public static void SyncFromToolResults(ThinkingContext context)
    {
        if (context.TurnGoals == null || context.TurnGoals.Count == 0)
            return;

        foreach (var goal in context.TurnGoals)
        {
            if (goal.Completed)
                continue;

            // Image goals have no PreferredTool, so they are matched against the fixed
            // ImageGenerationTool name instead.
            if (goal.Kind == TurnGoalKind.ImageGen
                && HasSuccessfulTool(context.ToolResults, "ImageGenerationTool"))
            {
                goal.Completed = true;
                continue;
            }

            // Tool-less goals such as capability intro and shell clarification are never completed
            // here.
            if (string.IsNullOrWhiteSpace(goal.PreferredTool))
                continue;

            // Any successful result with a matching ToolName, ignoring case, completes the goal;
            // failed results never do.
            if (HasSuccessfulTool(context.ToolResults, goal.PreferredTool))
                goal.Completed = true;
        }
    }

    /// <summary>宿主注册 ImageGenerationTool 且返回成功时，标记图片目标已完成。</summary>
    public static void MarkImageGenCompleted(ThinkingContext? context)
    {
        if (context?.TurnGoals == null)
            return;

        foreach (var goal in context.TurnGoals.Where(g => !g.Completed && g.Kind == TurnGoalKind.ImageGen))
            goal.Completed = true;
    }

    public static (int Done, int Total, int Current) GetProgressCounts(ThinkingContext context)
    {
        if (context?.TurnGoals == null || context.TurnGoals.Count == 0)
            return (0, 0, 0);

        var actionable = context.TurnGoals.Where(g => g.Kind != TurnGoalKind.Greeting).ToList();
        var total = actionable.Count;
        var done = actionable.Count(g => g.Completed);
        // current is the 1-based goal being worked on, capped at total. For example, 3 goals with
        // 1 done give (1, 3, 2), all done give (3, 3, 3), and a greeting-only list gives (0, 0,
        // 1).
        var current = Math.Min(done + 1, Math.Max(total, 1));
        return (done, total, current);
    }

    public static TurnGoal? GetNextPendingFactGoal(ThinkingContext context)
    {
        if (context.TurnGoals == null)
            return null;

        // Returns the first match in decomposition order; tool-less goals are skipped, so null can
        // come back while image or clarification goals are still pending.
        return context.TurnGoals.FirstOrDefault(g =>
            !g.Completed
            && g.Kind != TurnGoalKind.Greeting
            && !string.IsNullOrWhiteSpace(g.PreferredTool));
    }

    public static bool HasUnresolvedFactGoals(ThinkingContext? context)
    {
        if (context?.TurnGoals == null || context.TurnGoals.Count == 0)
            return false;

        // Single-fact turns never report unresolved goals, even while their one goal is pending.
        if (!MultiGoalDecomposer.IsMultiFactGoal(context.TurnGoals))
            return false;

        // Pending capability and image goals do not count, since they have neither a tool nor a
        // clarification flag.
        return context.TurnGoals.Any(g =>
            !g.Completed
            && g.Kind != TurnGoalKind.Greeting
            && (g.Kind is TurnGoalKind.ShellNeedsClarify or TurnGoalKind.RelativeDate
                || !string.IsNullOrWhiteSpace(g.PreferredTool)
                || g.NeedsUserClarification));
    }

    /// <summary>
    /// The == true comparison turns a null list into false.
    /// </summary>
    public static bool HasPendingClarification(ThinkingContext context) =>
        context?.TurnGoals?.Any(g => !g.Completed && g.NeedsUserClarification) == true;

    public static string? FormatPromptSection(ThinkingContext context, string locale)
    {
        if (context.TurnGoals == null || context.TurnGoals.Count == 0)
            return null;

        // A single non-greeting goal still gets a section; only a list made entirely of greetings
        // returns null.
        if (!MultiGoalDecomposer.IsMultiFactGoal(context.TurnGoals)
            && context.TurnGoals.All(g => g.Kind == TurnGoalKind.Greeting))
            return null;

        var zh = locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(zh ? "## 本轮目标（须全部覆盖后再终态）" : "## Turn goals (finish all before final answer)");
        foreach (var goal in context.TurnGoals.Where(g => g.Kind != TurnGoalKind.Greeting))
        {
            var status = goal.Completed ? "done" : "pending";
            // Arms are tried in order, so image and capability goals always show their fixed hint,
            // and a tool name appears only for goals not needing clarification.
            var hint = goal.Kind switch
            {
                TurnGoalKind.CapabilityIntro => zh ? "产品能力说明" : "product intro",
                TurnGoalKind.ImageGen => zh ? "图片生成（旁路/任务卡）" : "image gen (media job)",
                _ when goal.NeedsUserClarification => zh ? "需向用户澄清" : "needs clarify",
                _ when !string.IsNullOrWhiteSpace(goal.PreferredTool) => goal.PreferredTool!,
                _ => zh ? "待定" : "pending",
            };
            sb.AppendLine($"- [{status}] {goal.Label} → {hint}");
        }

        if (HasUnresolvedFactGoals(context))
        {
            sb.AppendLine(zh
                ? "- 规则：仍有 pending 事实目标时，禁止 direct_answer 只答已完成的那一项；应 call_tool 下一工具，或对 ShellNeedsClarify 用 ask_user。"
                : "- Rule: while fact goals are pending, do not direct_answer a partial reply; call_tool next or ask_user for shell clarify.");
        }

        return sb.ToString();
    }

    public static HashSet<string>? PreferredToolNames(ThinkingContext context)
    {
        // Returns null for single-fact turns; multi-fact turns always get identity_rename added to
        // the goals' tools, compared case-insensitively.
        if (context.TurnGoals == null || !MultiGoalDecomposer.IsMultiFactGoal(context.TurnGoals))
            return null;

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var goal in context.TurnGoals)
        {
            if (!string.IsNullOrWhiteSpace(goal.PreferredTool))
                names.Add(goal.PreferredTool);
        }

        names.Add("identity_rename");
        return names;
    }

    private static bool HasSuccessfulTool(IReadOnlyList<ToolExecutionResult>? results, string toolName)
    {
        // A null result list counts as having no successful tool.
        if (results == null)
            return false;

        return results.Any(r =>
            r.Success && string.Equals(r.ToolName, toolName, StringComparison.OrdinalIgnoreCase));
    }
}
