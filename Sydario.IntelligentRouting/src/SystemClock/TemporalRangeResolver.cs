/*
 * Turns wording such as 上周, 本周三, 最近7天 or "next week" into a half-open range of whole days [start,
 * end) around an anchor date, with weeks starting on Monday. TryResolve first honours an explicit
 * range kind, then checks the input in a fixed order: last week, this week, next week, recent N
 * days, a named weekday this week, then a named weekday last week. TryInferRangeKind makes a
 * similar choice without computing dates, so BuildRangeToolParams can pass a range_kind to a tool.
 * LooksLikeTemporalWindow is a looser yes/no test.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.SystemClock;

/// <summary>
/// Maps user date wording to calendar ranges. Monday is the first day of the work week.
/// </summary>
public static class TemporalRangeResolver
{
    /// <summary>
    /// Matches digits only, e.g. "最近7天" or "近 30 天"; Chinese numerals are not accepted.
    /// </summary>
    private static readonly Regex RecentDays = new(
        @"(?:最近|近)\s*(?<n>\d+)\s*天",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches forms such as 这周三, 本星期日 and 这个礼拜天.
    /// </summary>
    private static readonly Regex ThisWeekdayZh = new(
        @"(?:这|本)(?:个)?(?:周|星期|礼拜)(?<d>[一二三四五六日天])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches forms such as 上周五 and 上个星期天.
    /// </summary>
    private static readonly Regex LastWeekdayZh = new(
        @"上(?:个)?(?:周|星期|礼拜)(?<d>[一二三四五六日天])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The outputs start as the anchor's single day. rangeEnd is exclusive, and resolvedDate is the
    /// range's first day.
    /// </summary>
    public static bool TryResolve(
        string? userInput,
        DateTime anchorDate,
        string? rangeKind,
        out DateTime rangeStart,
        out DateTime rangeEnd,
        out string label,
        out DateTime resolvedDate)
    {
        rangeStart = anchorDate.Date;
        rangeEnd = anchorDate.Date.AddDays(1);
        label = "day";
        resolvedDate = anchorDate.Date;

        var kind = (rangeKind ?? string.Empty).Trim().ToLowerInvariant();
        var input = (userInput ?? string.Empty).Trim();

        // "from_expression" and unknown kinds fall through to parsing the input.
        if (!string.IsNullOrEmpty(kind) && !string.Equals(kind, "from_expression", StringComparison.OrdinalIgnoreCase)
            && TryResolveKind(kind, anchorDate.Date, out rangeStart, out rangeEnd, out label, out resolvedDate))
        {
            return true;
        }

        if (string.IsNullOrEmpty(input))
            return false;

        // A bare 上周 gives the whole of last week. If a specific 上周X or 星期天 appears, this branch is
        // skipped so the weekday branch below can handle it.
        if (ContainsAny(input, "上周") && !ContainsAny(input, "上周一", "上周二", "上周三", "上周四", "上周五", "上周六", "上周日", "上周天", "星期天"))
            return TryResolveKind("last_week", anchorDate.Date, out rangeStart, out rangeEnd, out label, out resolvedDate);

        if (ContainsAny(input, "这周", "本周", "this week") && !ThisWeekdayZh.IsMatch(input))
            return TryResolveKind("this_week", anchorDate.Date, out rangeStart, out rangeEnd, out label, out resolvedDate);

        // Only 下周一 and 下周二 are excluded. For those two, no later branch handles next-week
        // weekdays, so the method returns false unless other wording matches.
        if (ContainsAny(input, "下周", "next week") && !ContainsAny(input, "下周一", "下周二"))
            return TryResolveKind("next_week", anchorDate.Date, out rangeStart, out rangeEnd, out label, out resolvedDate);

        var recentMatch = RecentDays.Match(input);
        // N is capped at 90, and the range includes the anchor day. Example: 最近7天 on anchor D
        // gives start D-6, end D+1 and label "last_7_days". An N too large for int skips this
        // branch.
        if (recentMatch.Success && int.TryParse(recentMatch.Groups["n"].Value, out var n) && n > 0)
        {
            n = Math.Min(n, 90);
            rangeEnd = anchorDate.Date.AddDays(1);
            rangeStart = rangeEnd.AddDays(-n);
            label = $"last_{n}_days";
            resolvedDate = rangeStart;
            return true;
        }

        var thisWd = ThisWeekdayZh.Match(input);
        if (thisWd.Success)
        {
            var target = ParseChineseWeekdayChar(thisWd.Groups["d"].Value[0]);
            if (target >= 0)
            {
                // Because weeks start on Monday, 这周日 on a Wednesday anchor resolves to the Sunday
                // four days later.
                var day = DateInCurrentWeek(anchorDate.Date, target);
                rangeStart = day;
                rangeEnd = day.AddDays(1);
                label = "this_weekday";
                resolvedDate = day;
                return true;
            }
        }

        var lastWd = LastWeekdayZh.Match(input);
        if (lastWd.Success)
        {
            var target = ParseChineseWeekdayChar(lastWd.Groups["d"].Value[0]);
            if (target >= 0)
            {
                var startOfThisWeek = StartOfWeekMonday(anchorDate.Date);
                var startOfLastWeek = startOfThisWeek.AddDays(-7);
                // Sunday (0) is the seventh day of last week, at offset 6. Monday through Saturday
                // sit at offsets 0 through 5.
                var day = startOfLastWeek.AddDays(target == 0 ? 6 : target - 1);
                rangeStart = day;
                rangeEnd = day.AddDays(1);
                label = "last_weekday";
                resolvedDate = day;
                return true;
            }
        }

        return false;
    }

    /// <summary>Builds date range tool params from user wording.</summary>
    public static Dictionary<string, object> BuildRangeToolParams(string? userInput)
    {
        var expression = userInput?.Trim() ?? string.Empty;
        if (TryInferRangeKind(expression, out var kind))
        {
            return new Dictionary<string, object>
            {
                ["range_kind"] = kind,
                ["anchor"] = "today",
                ["expression"] = expression
            };
        }

        return new Dictionary<string, object>
        {
            ["expression"] = expression,
            ["anchor"] = "today",
            ["emit_day_range"] = true
        };
    }

    /// <summary>
    /// Unlike TryResolve, this method maps 下周 to next_week even when a weekday follows.
    /// Specific-weekday and recent-N wording maps to "from_expression", which tells the tool to
    /// resolve from the text.
    /// </summary>
    public static bool TryInferRangeKind(string? input, out string kind)
    {
        kind = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        if (ContainsAny(input, "上周") && !LastWeekdayZh.IsMatch(input))
        {
            kind = "last_week";
            return true;
        }

        if (ContainsAny(input, "这周", "本周", "this week") && !ThisWeekdayZh.IsMatch(input))
        {
            kind = "this_week";
            return true;
        }

        if (ContainsAny(input, "下周", "next week"))
        {
            kind = "next_week";
            return true;
        }

        if (ThisWeekdayZh.IsMatch(input) || LastWeekdayZh.IsMatch(input) || RecentDays.IsMatch(input))
        {
            kind = "from_expression";
            return true;
        }

        return false;
    }

    public static bool LooksLikeTemporalWindow(string? userInput)
    {
        var t = (userInput ?? string.Empty).Trim();
        // The single character 近 matches anywhere in the text, so this test accepts much more than
        // TryResolve can resolve.
        return ContainsAny(t, "这周", "本周", "上周", "下周", "这周一", "这周二", "这周三", "这周四", "这周五", "这周六", "这周日", "本周一", "上周一", "最近", "近")
            || Regex.IsMatch(t, @"this\s+week|last\s+week|this\s+monday|past\s+\d+\s+days?", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Only the three week kinds return true here. "today", "from_expression" and unknown kinds
    /// return false. label is set to the kind in every case.
    /// </summary>
    private static bool TryResolveKind(
        string kind,
        DateTime today,
        out DateTime rangeStart,
        out DateTime rangeEnd,
        out string label,
        out DateTime resolvedDate)
    {
        rangeStart = today;
        rangeEnd = today.AddDays(1);
        label = kind;
        resolvedDate = today;

        switch (kind)
        {
            case "this_week":
                rangeStart = StartOfWeekMonday(today);
                rangeEnd = rangeStart.AddDays(7);
                resolvedDate = rangeStart;
                return true;
            case "last_week":
                rangeStart = StartOfWeekMonday(today).AddDays(-7);
                rangeEnd = rangeStart.AddDays(7);
                resolvedDate = rangeStart;
                return true;
            case "next_week":
                rangeStart = StartOfWeekMonday(today).AddDays(7);
                rangeEnd = rangeStart.AddDays(7);
                resolvedDate = rangeStart;
                return true;
            case "today":
                rangeStart = today;
                rangeEnd = today.AddDays(1);
                resolvedDate = today;
                return true;
            case "from_expression":
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Example: Sunday has DayOfWeek 0, and (0 - 1 + 7) % 7 = 6, so the result is 6 days earlier. A
    /// Monday gives 0 and returns itself.
    /// </summary>
    public static DateTime StartOfWeekMonday(DateTime date)
    {
        var d = date.Date;
        var diff = ((int)d.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return d.AddDays(-diff);
    }

    /// <summary>
    /// targetDow uses DayOfWeek numbering (Sunday = 0), but Sunday is placed last in the
    /// Monday-based week.
    /// </summary>
    public static DateTime DateInCurrentWeek(DateTime today, int targetDow)
    {
        var weekStart = StartOfWeekMonday(today);
        var offset = targetDow == 0 ? 6 : targetDow - 1;
        return weekStart.AddDays(offset);
    }

    /// <summary>
    /// Returns -1 for any other character. The weekday regexes only capture the listed characters.
    /// </summary>
    private static int ParseChineseWeekdayChar(char c)
        => c switch
        {
            '一' => 1,
            '二' => 2,
            '三' => 3,
            '四' => 4,
            '五' => 5,
            '六' => 6,
            '天' or '日' => 0,
            _ => -1
        };

    /// <summary>
    /// text must not be null, since the null-forgiving operator does not guard it. All callers here
    /// trim or check their input first.
    /// </summary>
    private static bool ContainsAny(string? text, params string[] tokens)
        => tokens.Any(t => text!.Contains(t, StringComparison.OrdinalIgnoreCase));
}
