/*
 * Decides whether input is a plain request for the current date or time. Input is rejected if it
 * is empty, longer than 120 characters, carries planning or reminder words, or mentions weather or
 * temperature. Only after those checks is the current date/time pattern tried, with all matching
 * case-insensitive.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.SystemClock;

public static class SystemClockIntent
{
    /// <summary>Canonical current date/time phrases.</summary>
    public const string CurrentDateTimePatternSource =
        "现在\\s*(几点|的?时间|时刻)|当前\\s*(时间|日期|时刻)|今天\\s*(几号|日期|星期几|周几|礼拜几)|现在\\s*是?\\s*几号|今天\\s*(是?\\s*)?(星期|礼拜|周)\\s*[一二三四五六日天几]?|汇报.*(时间|日期)|(时间|日期).*(汇报|告诉我|说一下)|几点了|现在几点|what\\s+(day|time)\\s+is\\s+it|what\\s+day\\s+(of\\s+the\\s+week\\s+)?is\\s+it|current\\s+(date|time)|today'?s\\s+date|date\\s+and\\s+time|tell\\s+me\\s+(the\\s+)?(current\\s+)?(date|time)";

    private static readonly Regex MemorySignalPattern = new(
        "记得|记住|计划|提醒|安排|日程|预约|待办|明天要做|后天|下周.*(计划|安排)|remember|remind|schedule|plan\\s+to|my\\s+plans|what\\s+did\\s+i",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ExcludePattern = new(
        "天气|weather|温度|temperature",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex CurrentDateTimePattern = new(
        CurrentDateTimePatternSource,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsCurrentDateTimeQuery(string? userInput)
    {
        var input = (userInput ?? string.Empty).Trim();
        // Long input is treated as more than a bare clock question and is not answered directly.
        if (input.Length == 0 || input.Length > 120)
            return false;

        // Memory and planning signals are checked before the clock pattern. For example, "remind
        // me of the current time" returns false even though it contains "current time".
        if (MemorySignalPattern.IsMatch(input))
            return false;

        if (ExcludePattern.IsMatch(input))
            return false;

        return CurrentDateTimePattern.IsMatch(input);
    }
}
