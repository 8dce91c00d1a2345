/*
 * Decides, before training export, what to do with samples whose user input asks for the current
 * time, a relative date or live external data. Three input patterns classify the question, and a
 * fourth looks for literal times, dates or readings in the label's direct_answer.
 * TryTemplatizeRoutingLabel swaps such a label for a fixed tool-call template whose answer uses
 * whitelisted slots. ShouldExcludeFromReflexExemplars combines all the checks into a keep-or-drop
 * decision, and labels that already carry a whitelisted {slot} pass through.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 现实时刻/墙钟问句的样本守卫。
///
/// 「现在几点」「今天几号」「明天礼拜几」这类问题，若把带字面数字的回答当作数据喂进去训练，
/// 模型就会背下与训练日相关的字面时间（曾出现编造"现在是 11 点 51 分"）。
/// 这里把可判定的样本在导出前模板化或剔除，防止毒数据再次进入语料。
/// </summary>
public static class DynamicFactSampleFilter
{
    /// <summary>
    /// Any single alternative anywhere in the trimmed input is enough, case-insensitively. For
    /// example, "3天后呢" hits 天后, "in 5 days" hits the in\s+\d+ branch, and "Yesterday" hits
    /// yesterday.
    /// </summary>
    private const string RelativeDatePatternSource =
        @"明天|昨天|后天|前天|大后天|大前天|(?:明天|昨天|后天|前天).*(?:礼拜几|星期几|周几|几号|日期)|"
        + @"(?:礼拜几|星期几|周几).*(?:明天|昨天|后天|前天)|天后|天前|往前|向前|倒推|"
        + @"过\s*\d+\s*个?月|再过|下(?:个)?(?:周|星期)|\d+\s*days?\s*(?:ago|later)|"
        + @"in\s+\d+\s+(?:days?|months?|weeks?)|next\s+(?:monday|week)|tomorrow|yesterday|"
        + @"day\s+after\s+tomorrow|从今天|往前数|数\s*\d*\s*天|相对日期|几号是";

    /// <summary>
    /// 动态事实白名单槽位名。
    /// 替代字面量的合法形式是 {clock_local}、{date_local}、{weekday_local}、{resolved_date}、{resolved_weekday}。
    /// </summary>
    private static readonly Regex SlotMarkerRegex = new(@"\{([a-z_]+)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Names are compared ordinally, and the marker regex only captures lowercase letters and
    /// underscores, so {Clock_Local} or {clock-local} never counts as a slot.
    /// </summary>
    private static readonly HashSet<string> WhitelistedSlotNames = new(StringComparer.Ordinal)
    {
        "clock_local",
        "date_local",
        "weekday_local",
        "resolved_date",
        "resolved_weekday"
    };

    /// <summary>询问现实时刻 / 墙钟 / 今天的日期或星期。</summary>
    private static readonly Regex ClockUserInput = new(
        @"现在\s*(几点|的?时间|时刻)|当前\s*(时间|日期|时刻)|今天\s*(几号|日期|星期几|周几|礼拜几)|"
        + @"现在\s*是?\s*几号|今天\s*(是?\s*)?(星期|礼拜|周)\s*[一二三四五六日天几]?|"
        + @"几点了|现在几点|what\s+time\s+is\s+it|current\s+(date|time)|today'?s\s+date",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex RelativeDateUserInput = new(
        RelativeDatePatternSource,
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>需外部实时数据的问句（天气、股价、新闻等）。</summary>
    private static readonly Regex ExternalRealtimeUserInput = new(
        @"天气|气温|温度|降雨|下雨|下雪|台风|湿度|空气质量|雾霾|股价|股票|汇率|金价|新闻|热搜|"
        + @"weather|temperature|forecast|stock\s*price|news\s*today",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>回答文本里已经写死的绝对时刻、日期或实时数据。</summary>
    private static readonly Regex AbsoluteTimeInAnswer = new(
        @"\d{1,2}\s*[:：点时]\s*\d{0,2}|上午|下午|晚上|凌晨|\d{4}\s*年\s*\d{1,2}\s*月|"
        + @"今天是|现在是|当前时间|北京时间|℃|°C|°F|气温|降雨概率",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>若 direct_answer 应模板化为动态槽位 JSON，返回替换后的标签。</summary>
    public static bool TryTemplatizeRoutingLabel(string userInput, string routingJsonLabel, out string templatizedLabel)
    {
        // On every false return the out value is the original label, or empty for a null label, so
        // callers can read it unconditionally.
        templatizedLabel = routingJsonLabel ?? string.Empty;
        if (string.IsNullOrWhiteSpace(userInput) || string.IsNullOrWhiteSpace(routingJsonLabel))
        {
            return false;
        }

        // 已经是白名单槽位形式：直接放行。
        if (ContainsWhitelistedSlotMarkers(routingJsonLabel))
        {
            // This is checked before the question patterns, so a slotted label returns true for
            // any non-blank input, even one that asks nothing about time.
            templatizedLabel = routingJsonLabel;
            return true;
        }

        var normalized = userInput.Trim();
        // Both the question and the answer must match, so a clock question whose answer has no
        // literal time (such as a refusal) is not templatized. The clock pattern is tried first,
        // so input like "今天几号，明天呢" gets the clock template rather than the relative-date one.
        if (ClockUserInput.IsMatch(normalized) && DirectAnswerLooksLikeDynamicFact(routingJsonLabel))
        {
            templatizedLabel = ClockTemplateLabel;
            return true;
        }

        // Example: "三天后呢" hits 天后, and an answer "那时是下午 3 点" hits 下午, so the label becomes the
        // date_resolve template.
        if (RelativeDateUserInput.IsMatch(normalized) && DirectAnswerLooksLikeDynamicFact(routingJsonLabel))
        {
            templatizedLabel = RelativeDateTemplateLabel;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 用户输入是否询问动态事实（现实时刻、相对日期或外部实时数据）。
    /// </summary>
    public static bool IsDynamicFactUserInput(string userInput)
    {
        // Blank or null input is never treated as a dynamic-fact question; the other Is*
        // predicates use the same guard.
        if (string.IsNullOrWhiteSpace(userInput))
        {
            return false;
        }

        var normalized = userInput.Trim();
        // Covers all three categories, so it is true whenever either of the two narrower
        // predicates below is true.
        return ClockUserInput.IsMatch(normalized) || RelativeDateUserInput.IsMatch(normalized) || ExternalRealtimeUserInput.IsMatch(normalized);
    }

    /// <summary>需外部实时数据的问句（天气等）。</summary>
    public static bool IsExternalRealtimeUserInput(string userInput)
    {
        if (string.IsNullOrWhiteSpace(userInput))
        {
            return false;
        }
        // ShouldExcludeFromReflexExemplars checks this first and drops matching samples whatever
        // their label holds.
        return ExternalRealtimeUserInput.IsMatch(userInput.Trim());
    }

    /// <summary>是否询问现实时刻或相对日期（不含外部实时数据）。</summary>
    public static bool IsClockOrRelativeDateUserInput(string userInput)
    {
        if (string.IsNullOrWhiteSpace(userInput))
        {
            return false;
        }

        var normalized = userInput.Trim();
        return ClockUserInput.IsMatch(normalized) || RelativeDateUserInput.IsMatch(normalized);
    }

    /// <summary>是否包含白名单内的动态槽位（用于放行已模板化的 synthetic 数据）。</summary>
    public static bool ContainsWhitelistedSlotMarkers(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Returns true on the first whitelisted name; unknown markers such as {user_name} are
        // ignored rather than rejected.
        foreach (Match match in SlotMarkerRegex.Matches(text))
        {
            if (WhitelistedSlotNames.Contains(match.Groups[1].Value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>去掉白名单以外的 {xxx} 标记，保留白名单槽位。</summary>
    private static string StripWhitelistedSlotMarkers(string text)
    {
        // Whitelisted markers are kept verbatim and every other {name} marker is replaced with
        // nothing, so "{foo}现在是 {clock_local}" becomes "现在是 {clock_local}".
        return SlotMarkerRegex.Replace(text, match =>
            WhitelistedSlotNames.Contains(match.Groups[1].Value) ? match.Value : string.Empty);
    }

    /// <summary>routing 标签的 direct_answer 是否写入了字面时刻、日期或实时数据。</summary>
    public static bool DirectAnswerLooksLikeDynamicFact(string routingJson)
    {
        if (string.IsNullOrWhiteSpace(routingJson))
        {
            return false;
        }

        try
        {
            // A non-object root, such as an array or a string, makes TryGetProperty throw, and
            // that lands in the catch below just like malformed JSON.
            using var document = JsonDocument.Parse(routingJson);
            var root = document.RootElement;

            if (!root.TryGetProperty("direct_answer", out var answerElement) ||
                answerElement.ValueKind != JsonValueKind.String)
            {
                // A label without a string direct_answer, such as a pure tool call, has no literal
                // answer to judge.
                return false;
            }

            var answer = answerElement.GetString() ?? string.Empty;

            // 含白名单槽位（{clock_local} / {resolved_date} 等）的 synthetic 样本直接放行
            if (ContainsWhitelistedSlotMarkers(answer))
            {
                return false;
            }

            // For example, "现在是 11 点 51 分" matches through both 现在是 and "11 点 51".
            return AbsoluteTimeInAnswer.IsMatch(answer);
        }
        catch
        {
            // For an unparsable label, the whole raw text is scanned after dropping
            // non-whitelisted markers. Whitelisted markers stay, but unlike the parsed path they
            // do not short-circuit to false.
            var answer = StripWhitelistedSlotMarkers(routingJson);
            return AbsoluteTimeInAnswer.IsMatch(answer);
        }
    }

    /// <summary>训练导出前调用：返回是否应剔除该样本。</summary>
    public static bool ShouldExcludeFromReflexExemplars(string userInput, string routingJsonLabel)
    {
        // 天气等外部实时数据：一律剔除
        if (IsExternalRealtimeUserInput(userInput))
        {
            return true;
        }

        // 可模板化的现实时间 / 日期样本：保留
        if (TryTemplatizeRoutingLabel(userInput, routingJsonLabel, out _))
        {
            return false;
        }

        // 已带白名单槽位的模板样本：不剔除
        if (ContainsWhitelistedSlotMarkers(routingJsonLabel))
        {
            // A slotted label reaches this check only when TryTemplatizeRoutingLabel returned
            // early on blank input, since it otherwise accepts slotted labels itself.
            return false;
        }

        if (IsClockOrRelativeDateUserInput(userInput))
        {
            // A time or relative-date question whose answer could not be templatized (no literal
            // time found) is still dropped, for example "现在几点" answered with "我不知道".
            return true;
        }

        // Any other question is dropped only when its answer hard-codes a time, date or reading,
        // such as "北京时间" or "°C".
        return DirectAnswerLooksLikeDynamicFact(routingJsonLabel);
    }

    /// <summary>
    /// Routes clock questions to the system_datetime tool with empty params. Its {clock_local} slot
    /// is whitelisted, so this label passes ContainsWhitelistedSlotMarkers on any later check.
    /// </summary>
    private const string ClockTemplateLabel =
        "{\"next_action\":\"call_tool\",\"tool_calls\":[{\"tool\":\"system_datetime\",\"params\":{}}],\"direct_answer\":\"现在是 {clock_local}。\"}";

    /// <summary>
    /// Routes relative-date questions to date_resolve with the anchor set to today; the answer is
    /// filled through {resolved_date} and {resolved_weekday}.
    /// </summary>
    private const string RelativeDateTemplateLabel =
        "{\"next_action\":\"call_tool\",\"tool_calls\":[{\"tool\":\"date_resolve\",\"params\":{\"anchor\":\"today\"}}],\"direct_answer\":\"那天是 {resolved_date}（{resolved_weekday}）。\"}";
}
