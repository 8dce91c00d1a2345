using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.SystemClock;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 确定性日期推算（禁止小模型心算）。
/// 三天后 = anchor.AddDays(3)；过两个月 = anchor.AddMonths(2) 等。
/// </summary>
internal static class DateExpressionResolver
{
    /// <summary>
    /// Counts may be Arabic digits or Chinese numerals. English forms take digits only and use the
    /// n2/n3 groups, which ParseCountFromMatch also reads. TryMatchDays takes direction from the
    /// matched text only.
    /// </summary>
    private static readonly Regex DaysDelta = new(
        @"(?:往前|向前|倒推|往回(?:推)?)\s*数?\s*(?<n>\d+|[一二三四五六七八九十两百零]+)\s*天|(?<n>\d+|[一二三四五六七八九十两百零]+)\s*天\s*(?:前|之前|后|之后)|(?<n2>\d+)\s*days?\s*(?:ago|later)|in\s+(?<n3>\d+)\s+days?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Every part before and after the number is optional, so any number followed by 月 matches,
    /// including a bare month such as 五月. TryMatchMonths rejects a match with no 个 or direction word.
    /// </summary>
    private static readonly Regex MonthsDelta = new(
        @"(?:过|再|往前(?:推)?|向前(?:推)?|倒推)?(?<n>\d+|[一二三四五六七八九十两]+)\s*个?\s*月(?:以前|之前|前|以后|之后|后)?|in\s+(?<n2>\d+)\s+months?|(?<n3>\d+)\s+months?\s+ago",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Anchored at both ends, so only the bare phrase such as 下周三 matches; text around it makes the
    /// match fail.
    /// </summary>
    private static readonly Regex NextWeekdayZh = new(
        @"^下(?:个)?(?<d>周[一二三四五六日天]|星期[一二三四五六日天])$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex NextWeekdayEn = new(
        @"^next\s+(?<d>monday|tuesday|wednesday|thursday|friday|saturday|sunday)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// On false, resolved still holds the anchor. The checks run in a fixed order: named days, day
    /// counts, month counts, then next weekday. A text with both days and months resolves by its
    /// day count.
    /// </summary>
    public static bool TryResolve(string expression, DateTime anchor, out DateTime resolved)
    {
        resolved = anchor;
        // A null or blank expression is trimmed to empty and rejected before any regex runs.
        var text = (expression ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        // 昨天 / 前天 / 明天 / 后天 / 大后天 / 大前天 ...
        if (RelativeDateOffsetParser.TryParse(text, out var fixedOffset, out var unit, out _)
            && string.Equals(unit, "day", StringComparison.OrdinalIgnoreCase)
            && fixedOffset is >= -3 and <= 3 && fixedOffset != 0
            && (ContainsAny(text, "明天", "昨天", "后天", "前天", "大后天", "大前天")
                || text.Contains("tomorrow", StringComparison.OrdinalIgnoreCase)
                || text.Contains("yesterday", StringComparison.OrdinalIgnoreCase)))
        {
            // Offsets ±1 to ±3 are taken here, so 大后天 and 大前天 (±3) resolve on this path.
            resolved = anchor.AddDays(fixedOffset);
            return true;
        }

        if (TryMatchDays(text, out var dayOffset))
        {
            resolved = anchor.AddDays(dayOffset);
            return true;
        }

        if (TryMatchMonths(text, out var monthOffset))
        {
            resolved = anchor.AddMonths(monthOffset);
            return true;
        }

        var zhNext = NextWeekdayZh.Match(text);
        if (zhNext.Success)
        {
            var target = ParseChineseWeekday(zhNext.Groups["d"].Value);
            if (target >= 0)
            {
                resolved = NextWeekday(anchor, target);
                return true;
            }
        }

        var enNext = NextWeekdayEn.Match(text);
        if (enNext.Success
            && Enum.TryParse<DayOfWeek>(enNext.Groups["d"].Value, ignoreCase: true, out var enDow))
        {
            resolved = NextWeekday(anchor, (int)enDow);
            return true;
        }

        return false;
    }

    private static bool TryMatchDays(string text, out int offset)
    {
        offset = 0;
        var match = DaysDelta.Match(text);
        if (!match.Success)
        {
            return false;
        }

        // Zero or an unparsable count is rejected, so "0天后" does not resolve to the anchor itself.
        var count = ParseCountFromMatch(match);
        if (count <= 0)
        {
            return false;
        }

        // 前 anywhere in the match wins over 后. "3天前后" therefore counts as the past, and so does any
        // match that also contains ago.
        var before = ContainsAny(match.Value, "前", "往前", "向前", "倒推", "往回")
            || match.Value.Contains("ago", StringComparison.OrdinalIgnoreCase);
        var after = (text.Contains("后", StringComparison.Ordinal) && !before)
            || text.Contains("later", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(text, @"\bin\s+\d+\s+days?", RegexOptions.IgnoreCase);

        if (before)
        {
            offset = -count;
            return true;
        }

        // The second 后 test is what catches 后 when before is false. It means a match with no
        // direction word at all, such as "3 days", resolves to false rather than to zero.
        if (after || text.Contains("后", StringComparison.Ordinal))
        {
            offset = count;
            return true;
        }

        return false;
    }

    private static bool TryMatchMonths(string text, out int offset)
    {
        offset = 0;
        var match = MonthsDelta.Match(text);
        if (!match.Success)
        {
            return false;
        }

        if (match.Groups["n"].Success && !ContainsAny(match.Value, "个", "过", "再", "前", "后", "推"))
        {
            return false;
        }

        var count = ParseCountFromMatch(match);
        if (count <= 0)
        {
            return false;
        }

        // A Chinese count needs 个 or a direction word; a month count without 前 or ago is taken as
        // the future.
        var before = ContainsAny(match.Value, "前", "倒推")
            || match.Value.Contains("ago", StringComparison.OrdinalIgnoreCase);
        offset = before ? -count : count;
        return true;
    }

    private static bool ContainsAny(string text, params string[] tokens)
        => tokens.Any(t => text.Contains(t, StringComparison.Ordinal));

    /// <summary>
    /// Named groups are tried in order. A Chinese token that parses to 0 falls back to scanning the
    /// whole match, where the numerals in it decide the count.
    /// </summary>
    private static int ParseCountFromMatch(Match m)
    {
        foreach (var name in new[] { "n", "n2", "n3", "n4" })
        {
            if (!m.Groups[name].Success || string.IsNullOrEmpty(m.Groups[name].Value))
            {
                continue;
            }

            var token = m.Groups[name].Value;
            if (int.TryParse(token, out var numeric))
            {
                return numeric;
            }

            var cn = ParseChineseNumber(token);
            if (cn > 0)
            {
                return cn;
            }
        }

        return ParseChineseNumber(m.Value);
    }

    /// <summary>
    /// 简易中文数字（两=2 / 十二=12 / 二十=20）。
    /// </summary>
    private static int ParseChineseNumber(string text)
    {
        var map = new Dictionary<char, int>
        {
            ['零'] = 0, ['一'] = 1, ['二'] = 2, ['两'] = 2, ['三'] = 3, ['四'] = 4, ['五'] = 5,
            ['六'] = 6, ['七'] = 7, ['八'] = 8, ['九'] = 9,
        };

        var total = 0;
        var current = 0;
        foreach (var ch in text)
        {
            if (map.TryGetValue(ch, out var value))
            {
                current = value;
            }
            else if (ch == '十')
            {
                total += (current == 0 ? 1 : current) * 10;
                current = 0;
            }
            else if (ch == '百')
            {
                total += (current == 0 ? 1 : current) * 100;
                current = 0;
            }
        }

        return total + current;
    }

    /// <summary>
    /// Returns a DayOfWeek value (Sunday = 0), or -1 if no weekday character is found.
    /// </summary>
    private static int ParseChineseWeekday(string token)
    {
        if (token.Contains('一'))
        {
            return 1;
        }

        if (token.Contains('二'))
        {
            return 2;
        }

        if (token.Contains('三'))
        {
            return 3;
        }

        if (token.Contains('四'))
        {
            return 4;
        }

        if (token.Contains('五'))
        {
            return 5;
        }

        if (token.Contains('六'))
        {
            return 6;
        }

        if (token.Contains('日') || token.Contains('天'))
        {
            return 0; // Sunday
        }

        return -1;
    }

    private static DateTime NextWeekday(DateTime anchor, int targetDow)
    {
        // The day falls in the following Monday-to-Sunday week, so on a Wednesday 下周三 gives +7
        // and 下周四 gives +8. The anchor is a date, so no time of day is lost.
        return TemporalRangeResolver.DateInCurrentWeek(anchor.AddDays(7), targetDow);
    }
}
