/*
 * Turns one user message into an ordered list of turn goals by running a fixed sequence of
 * detectors: this file's regexes plus capability, shell, clock and product classifiers. It appends
 * one goal for each detector that fires. Goals get ids g1, g2, … in detection order, and
 * Deduplicate keeps only the first goal of each kind. IsMultiFactGoal counts non-greeting goals,
 * while HasCompoundBeyondDate is a lighter yes/no check over a subset of the same signals.
 */
using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.Shell;
using Sydario.IntelligentRouting.SystemClock;

namespace Sydario.IntelligentRouting.Goals;

/// <summary>
/// 单轮多目标拆分：问候、当前日期、相对日期、记忆数量、知识库数量或检索、Shell 执行或验证、产品能力介绍、图片生成。
/// </summary>
public static class MultiGoalDecomposer
{
    /// <summary>
    /// English greetings match only at the start of the text, while the Chinese forms in the second
    /// alternative match anywhere in it.
    /// </summary>
    private static readonly Regex GreetingSignal = new(
        @"^(?:哈喽|你好|您好|嗨|hello|hi|hey)[,，\s]*|[,，\s]*(?:哈喽|你好|您好)[,，\s]*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Needs a knowledge or document word together with a count or content word, in either order,
    /// or one of the English count phrasings.
    /// </summary>
    private static readonly Regex KnowledgeStatsSignal = new(
        @"知识库.*(?:多少|有几|数量|内容)|(?:多少|有几).*(?:知识库|文档)|已经有了多少.*(?:知识|文档)|知识库内容|how\s+many\s+(?:kb|knowledge|documents?)|knowledge\s*base.*count",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ShellVerifySignal = new(
        @"执行.*(?:指令|命令)|(?:指令|命令).*(?:执行|验证)|验证.*(?:指令|命令|执行)|shell|run\s+(?:a\s+)?(?:command|cmd)|execute\s+(?:a\s+)?command|帮我执行|请执行|运行一下",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>出现明显复合意图时，应跳过多选一静态快路（compositional 接管）。</summary>
    public static bool HasCompoundBeyondDate(string? userInput)
    {
        var text = (userInput ?? string.Empty).Trim();
        if (text.Length == 0)
            return false;

        // Only knowledge, memory and shell signals plus RelativeDateIntent's own compound check
        // make a message compound here; greeting, image or capability wording alone does not.
        return RelativeDateIntent.HasCompoundBeyondDateSignal(text)
               || KnowledgeStatsSignal.IsMatch(text)
               || CapabilityIntentClassifier.IsMemoryStatsQuery(text)
               || ShellVerifySignal.IsMatch(text)
               || ShellCommandIntent.TryExtractCommand(text, out _);
    }

    public static IReadOnlyList<TurnGoal> Decompose(string? userInput)
    {
        var text = (userInput ?? string.Empty).Trim();
        if (text.Length == 0)
            return Array.Empty<TurnGoal>();

        var goals = new List<TurnGoal>();
        // seq advances only when a goal is added, so ids stay consecutive: a greeting plus one
        // memory-count goal yield g1 and g2.
        var seq = 0;

        // Greetings are created already completed, so they never wait on a tool.
        if (GreetingSignal.IsMatch(text) || text.StartsWith("哈喽", StringComparison.Ordinal))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.Greeting,
                Label = "问候承接",
                PreferredTool = null,
                Completed = true,
            });

        // The two date goals are mutually exclusive: SystemClock needs IsCurrentDateTimeQuery
        // true, and RelativeDate below needs it false.
        if (SystemClockIntent.IsCurrentDateTimeQuery(text) && !RelativeDateIntent.IsRelativeDateCalculation(text))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.SystemClock,
                Label = "当前时间/日期",
                PreferredTool = "system_datetime",
            });

        // Matches weekday or day-number wording, or a relative day word followed within 12
        // characters by a copula or weekday word, e.g. 明天是礼拜几.
        if (Regex.IsMatch(
                text,
                @"礼拜几|星期几|周几|几号|日期|(?:明天|昨天|后天|前天).{0,12}(?:是|礼拜|星期)|(?:礼拜|星期).{0,8}(?:明天|昨天)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            && !SystemClockIntent.IsCurrentDateTimeQuery(text))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.RelativeDate,
                Label = "相对日期/星期",
                PreferredTool = "date_resolve",
            });

        if (CapabilityIntentClassifier.IsMemoryStatsQuery(text))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.MemoryStats,
                Label = "记忆条数",
                PreferredTool = "memory_stats",
            });

        // Count wording takes priority, so a knowledge question yields either a stats goal or a
        // retrieval goal, never both.
        if (KnowledgeStatsSignal.IsMatch(text))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.KnowledgeStats,
                Label = "知识库数量",
                PreferredTool = "knowledge_stats",
            });
        else if (CapabilityIntentClassifier.Classify(text) == CapabilityClass.KnowledgeDocument)
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.KnowledgeRetrieve,
                Label = "知识库检索",
                PreferredTool = "knowledge_retrieval",
            });

        // A concrete, extractable command becomes an executable goal. Otherwise, bare execute or
        // verify wording becomes a tool-less clarification goal, which MultiGoalTracker never
        // completes from tool results.
        if (ShellCommandIntent.TryExtractCommand(text, out _))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.ShellCommand,
                Label = "本机指令执行",
                PreferredTool = "shell_command",
            });
        else if (ShellVerifySignal.IsMatch(text))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.ShellNeedsClarify,
                Label = "验证指令能力（需确认命令）",
                PreferredTool = null,
                NeedsUserClarification = true,
            });

        // Capability and image goals carry no preferred tool, but they still count toward
        // IsMultiFactGoal.
        if (Prompt.Product.ProductCapabilityIntentDetector.IsCapabilityOverview(text)
            || Prompt.Product.ProductCapabilityIntentDetector.IsWhoAreYouProduct(text))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.CapabilityIntro,
                Label = "介绍产品能力",
                PreferredTool = null,
            });

        if (LooksLikeImageGenIntent(text))
            goals.Add(new TurnGoal
            {
                Id = $"g{++seq}",
                Kind = TurnGoalKind.ImageGen,
                Label = "图片生成",
                PreferredTool = null,
            });

        return Deduplicate(goals);
    }

    private static bool LooksLikeImageGenIntent(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;

        return Regex.IsMatch(
            input,
            @"画一[张幅]|生成.*(?:图|图片|插画)|文生图|画张|draw\s+(?:a|an|me)|generate\s+(?:an?\s+)?image|text[\s-]?to[\s-]?image",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>是否为「多事实子目标」句（≥2）。</summary>
    public static bool IsMultiFactGoal(IReadOnlyList<TurnGoal>? goals)
    {
        if (goals == null || goals.Count == 0)
            return false;

        // Greetings are ignored: a greeting plus one memory question counts as a single fact goal
        // and returns false.
        return goals.Count(g => g.Kind != TurnGoalKind.Greeting) >= 2;
    }

    /// <summary>
    /// Decomposes the text afresh on every call instead of reusing any stored goal list.
    /// </summary>
    public static bool IsMultiFactGoal(string? userInput) =>
        IsMultiFactGoal(Decompose(userInput));

    /// <summary>
    /// Keeps the first goal of each kind in its original order and drops any later goal of a kind
    /// already seen.
    /// </summary>
    private static List<TurnGoal> Deduplicate(List<TurnGoal> goals)
    {
        var seen = new HashSet<TurnGoalKind>();
        var result = new List<TurnGoal>();
        foreach (var goal in goals)
        {
            if (!seen.Add(goal.Kind))
                continue;

            result.Add(goal);
        }

        return result;
    }
}
