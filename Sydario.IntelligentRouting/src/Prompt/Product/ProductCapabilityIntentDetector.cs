/*
 * Classifies user text with compiled regular expressions into capability-overview questions,
 * who-are-you questions and how-to-configure questions. Every predicate returns false for null or
 * whitespace input before any pattern runs.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Prompt.Product;

/// <summary>产品总览 / 引导配置类提问检测。</summary>
public static partial class ProductCapabilityIntentDetector
{
    [GeneratedRegex(
        @"你(能|会)(做|干)什么|你(能|会)干什么|介绍一下你自己|你是(谁|什么)|你有什么功能|你能帮我什么|what\s+can\s+you\s+do|what\s+do\s+you\s+do|what\s+are\s+your\s+capabilities|tell\s+me\s+about\s+yourself|who\s+are\s+you|what\s+are\s+you",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex CapabilityOverviewPattern();

    /// <summary>
    /// The atomic group keeps 自己 once it is matched, so the lookahead rejects both "介绍一下你叫…" and
    /// "介绍一下你自己叫…". The engine cannot retry without 自己 to slip past 叫.
    /// </summary>
    [GeneratedRegex(@"你是谁|你是什么|介绍一下你(?>(自己)?)(?!\s*叫)|who\s+are\s+you|what\s+are\s+you", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex WhoAreYouProductPattern();

    [GeneratedRegex(
        @"怎么设置|如何设置|如何训练|怎么训练|如何导入|怎么导入|怎么配置|在哪里设置|知识库(?:怎么|如何|在哪)|(?:怎么|如何).{0,8}知识库",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex HowToConfigurePattern();

    [GeneratedRegex(@"(?:多少|有几|数量).{0,12}(?:知识库|文档)|(?:知识库|文档).{0,12}(?:多少|有几|数量)|知识库内容", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex KnowledgeStatsNotConfigurePattern();

    public static bool IsCapabilityOverview(string? text) =>
        !string.IsNullOrWhiteSpace(text) && CapabilityOverviewPattern().IsMatch(text);

    public static bool IsWhoAreYouProduct(string? text) =>
        !string.IsNullOrWhiteSpace(text) && WhoAreYouProductPattern().IsMatch(text);

    public static bool IsHowToConfigure(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Counting questions are excluded first. "怎么看知识库有多少文档" matches the configure pattern
        // through "怎么看知识库", but the stats pattern also matches "知识库有多少", so the result is false.
        if (KnowledgeStatsNotConfigurePattern().IsMatch(text))
            return false;
        return HowToConfigurePattern().IsMatch(text);
    }
}
