/*
 * When the user asks who the assistant is, what it can do or how to configure it, and the router
 * decision lacks a non-blank direct answer, this guard forces a direct_answer built from the
 * prompt pack's capability catalogue. For multi-fact turns it first initialises and syncs
 * MultiGoalTracker from the context. It steps aside while a fact goal or clarification is pending,
 * or when no open CapabilityIntro goal remains. Whether the decision is rewritten or already
 * answers directly, open CapabilityIntro goals on the context are marked completed.
 */
using System.Linq;
using System.Text;
using Sydario.IntelligentRouting.Goals;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.IntelligentRouting.Prompt.Product;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 产品身份与能力说明必须先产出，再跑完后续轮次；禁止路由用 direct_answer 带着半块能力清单收尾。
/// </summary>
public static class ProductCapabilityDecisionGuard
{
    public static bool TryCorrect(
        RouterDecision decision,
        string userInput,
        PersonaContext persona,
        IPromptPackService? promptPack,
        string locale = "zh",
        ThinkingContext? context = null)
    {
        if (decision == null || string.IsNullOrWhiteSpace(userInput))
            return false;

        if (context != null && MultiGoalDecomposer.IsMultiFactGoal(context.TurnGoals))
        {
            // Both tracker calls run before the pending checks below, which read the same context.
            MultiGoalTracker.EnsureInitialized(context);
            MultiGoalTracker.SyncFromToolResults(context);
            if (MultiGoalTracker.GetNextPendingFactGoal(context) != null)
                return false;
            if (MultiGoalTracker.HasPendingClarification(context))
                return false;
            if (!HasPendingCapabilityIntro(context))
                return false;
        }

        var text = userInput.Trim();
        // Without an injected pack, a new PromptPackService with a silent logger is built on every
        // call.
        var pack = promptPack ?? new PromptPackService(new NullLogger(), null);

        // 同轮仍有产品能力导览挂在身上（模型曾直接 direct_answer 跳过）时强制补齐。
        string? answer = null;
        // The intent checks run in order and the first match decides; input that matches none
        // leaves answer null and ends the guard.
        if (ProductCapabilityIntentDetector.IsWhoAreYouProduct(text))
        {
            answer = BuildWhoAnswer(persona, pack, locale);
        }
        else if (ProductCapabilityIntentDetector.IsCapabilityOverview(text))
        {
            answer = BuildOverviewAnswer(pack, locale);
        }
        else if (ProductCapabilityIntentDetector.IsHowToConfigure(text))
        {
            answer = BuildConfigureAnswer(pack, locale);
        }

        // A blank catalogue section also exits here, so an empty pack never overwrites the
        // router's decision.
        if (string.IsNullOrWhiteSpace(answer))
            return false;

        var needsFix = !string.Equals(decision.NextAction, "direct_answer", StringComparison.OrdinalIgnoreCase)
                       || string.IsNullOrWhiteSpace(decision.DirectAnswer);
        // A non-blank direct answer from the router is kept, but the intro goal still counts as
        // done.
        if (!needsFix)
        {
            MarkCapabilityIntroCompleted(context);
            return false;
        }

        decision.NextAction = "direct_answer";
        decision.DirectAnswer = answer;
        decision.ToolCalls = null;
        decision.ModelCall = null;
        decision.AskUser = null;
        // Confidence is raised to at least 0.92 and never lowered.
        decision.Confidence = Math.Max(decision.Confidence ?? 0, 0.92);
        decision.Understanding = string.IsNullOrWhiteSpace(decision.Understanding)
            ? "product_capability_intro"
            : decision.Understanding;
        MarkCapabilityIntroCompleted(context);
        return true;
    }

    /// <summary>
    /// Needs at least one goal that is incomplete and of kind CapabilityIntro; a null context or
    /// goal list gives false.
    /// </summary>
    private static bool HasPendingCapabilityIntro(ThinkingContext? context)
        => context?.TurnGoals?.Any(g => !g.Completed && g.Kind == TurnGoalKind.CapabilityIntro) == true;

    private static void MarkCapabilityIntroCompleted(ThinkingContext? context)
    {
        if (context?.TurnGoals == null)
            return;
        // Every open CapabilityIntro goal is closed, not just the first; a null context or list
        // does nothing.
        foreach (var goal in context.TurnGoals.Where(g => !g.Completed && g.Kind == TurnGoalKind.CapabilityIntro))
            goal.Completed = true;
    }

    private static string BuildWhoAnswer(PersonaContext persona, IPromptPackService pack, string locale)
    {
        // Falls back to Evo when the persona or its agent name is blank.
        var name = string.IsNullOrWhiteSpace(persona?.AgentName) ? "Evo" : persona!.AgentName;
        var section = StripLeadingHeading(ProductCapabilityCatalog.FormatPromptSection(
            pack,
            locale,
            "overview"));
        var sb = new StringBuilder();
        // Any locale other than zh gets the English opening line, but the section is still
        // requested with that same locale.
        if (locale == "zh")
            sb.AppendLine($"我是{name}，Sydario 本地智能助手。");
        else
            sb.AppendLine($"I'm {name}, your local Sydario assistant.");

        // The name line ends with a newline and the section follows it; TrimEnd removes the
        // trailing newline when the section is blank.
        if (!string.IsNullOrWhiteSpace(section))
            sb.Append(section.Trim());
        return sb.ToString().TrimEnd();
    }

    private static string BuildOverviewAnswer(IPromptPackService pack, string locale)
    {
        return StripLeadingHeading(ProductCapabilityCatalog.FormatPromptSection(
            pack,
            locale,
            "overview")).Trim();
    }

    private static string BuildConfigureAnswer(IPromptPackService pack, string locale)
    {
        return StripLeadingHeading(ProductCapabilityCatalog.FormatPromptSection(
            pack,
            locale,
            "configure")).Trim();
    }

    /// <summary>去掉内置兜底里自带的 <c>## …</c> 标题，避免拼进对话主句里混成标题体。</summary>
    private static string StripLeadingHeading(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        // Only the first line is tested: "## 能力\n正文" becomes "正文", while a heading on a later line
        // stays.
        var lines = text.Split('\n');
        if (lines.Length > 0 && lines[0].TrimStart().StartsWith("##", StringComparison.Ordinal))
            return string.Join('\n', lines.Skip(1)).TrimStart();

        return text;
    }

    /// <summary>
    /// Logger for the fallback PromptPackService that discards every message; IsEnabled is false
    /// for every level.
    /// </summary>
    private sealed class NullLogger : WslContainerd.Logging.Abstractions.IWslContainerdLogger
    {
        public void LogDebug(string message, params object[] args) { }
        public void LogInformation(string message, params object[] args) { }
        public void LogWarning(string message, params object[] args) { }
        public void LogError(string message, params object[] args) { }
        public void LogError(Exception exception, string message, params object[] args) { }
        public void LogCritical(string message, params object[] args) { }
        public void LogCritical(Exception exception, string message, params object[] args) { }
        public bool IsEnabled(WslContainerd.Logging.Abstractions.WslContainerdLogLevel level) => false;
    }
}
