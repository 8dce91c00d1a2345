/*
 * Turns Chinese or English phrases such as "3天前", "明天" or "in 2 weeks" into a signed offset and a
 * unit of day, week or month, always anchored at today. TryParse tries the matchers in a fixed
 * order and stops at the first hit: named days, Chinese past forms, English "ago", Chinese future
 * forms, then English future forms. Each numeric matcher reads the magnitude from capture group 1
 * and the unit from group 2, negates the magnitude for past forms and normalizes the unit.
 * BuildToolParams wraps the result as tool arguments, or passes the raw expression through when
 * nothing parses.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.SystemClock;

/// <summary>
/// Parses deictic relative date expressions (before / after today) into an offset and unit.
/// </summary>
public static class RelativeDateOffsetParser
{
    /// <summary>
    /// Only the listed words are keys. Compound numerals such as "十六" or "二十一" are not in the
    /// table.
    /// </summary>
    private static readonly Dictionary<string, int> ChineseNumerals = new(StringComparer.Ordinal)
    {
        ["零"] = 0, ["一"] = 1, ["二"] = 2, ["两"] = 2, ["三"] = 3, ["四"] = 4, ["五"] = 5,
        ["六"] = 6, ["七"] = 7, ["八"] = 8, ["九"] = 9, ["十"] = 10, ["十一"] = 11, ["十二"] = 12,
        ["十三"] = 13, ["十四"] = 14, ["十五"] = 15, ["二十"] = 20, ["三十"] = 30
    };

    /// <summary>
    /// Captures either a digit run or a numeral key. Keys are ordered longest first, so a
    /// two-character numeral such as "十五" is tried before its one-character prefix "十".
    /// </summary>
    private static readonly string NumGroup =
        "(\\d+|" + string.Join("|", ChineseNumerals.Keys.OrderByDescending(k => k.Length)) + ")";

    /// <summary>
    /// Counting "forward" here means counting back from today, so every match is treated as past.
    /// "个?月" accepts both "月" and "个月".
    /// </summary>
    private static readonly Regex PastForwardPattern = new(
        "(?:往前数|往前|向前|倒推)\\s*" + NumGroup + "\\s*(天|日|周|星期|个?月)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PastAgoPattern = new(
        NumGroup + "\\s*(天|日|周|星期|个?月)\\s*前",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EnglishAgoPattern = new(
        @"(\d+)\s*(days?|weeks?|months?)\s*ago",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Every part except the number and unit is optional, so a bare "5 days" also matches. TryParse
    /// therefore applies an extra check before accepting a match from this pattern.
    /// </summary>
    private static readonly Regex EnglishInPattern = new(
        @"(?:in\s+)?(\d+)\s*(days?|weeks?|months?)\s*(?:later|from\s+now)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The anchor is always "today". When the method returns false, unit stays "day".
    /// </summary>
    public static bool TryParse(string userInput, out int offset, out string unit, out string anchor)
    {
        offset = 0;
        unit = "day";
        anchor = "today";

        // Null input is treated as empty and returns false.
        var input = (userInput ?? string.Empty).Trim();
        if (input.Length == 0)
            return false;

        // Named days win over every numeric form, so any input containing "明天" resolves to +1 day.
        if (TryMatchNamedDayOffset(input, out offset, out unit))
            return true;

        if (TryMatchSigned(PastForwardPattern, input, past: true, out offset, out unit))
            return true;

        if (TryMatchSigned(PastAgoPattern, input, past: true, out offset, out unit))
            return true;

        if (TryMatchEnglish(EnglishAgoPattern, input, past: true, out offset, out unit))
            return true;

        if (TryMatchFutureChinese(input, out offset, out unit))
            return true;

        if (TryMatchEnglish(EnglishInPattern, input, past: false, out offset, out unit))
        {
            // Accepts the English future match only if the input says "later" or "from now", or
            // has "in" directly before a number. For example, "in 3 weeks" gives +3 week, but "3
            // weeks" alone does not return true here.
            if (input.Contains("later", StringComparison.OrdinalIgnoreCase)
                || input.Contains("from now", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(input, @"\bin\s+\d+", RegexOptions.IgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When parsing fails, the trimmed text is returned under "expression" with anchor "today", so
    /// the receiving tool gets the raw wording instead of an offset.
    /// </summary>
    public static Dictionary<string, object> BuildToolParams(string userInput)
    {
        var expression = userInput?.Trim() ?? string.Empty;
        if (TryParse(expression, out var offset, out var unit, out var anchor))
        {
            return new Dictionary<string, object>
            {
                ["offset"] = offset,
                ["unit"] = unit,
                ["anchor"] = anchor
            };
        }

        return new Dictionary<string, object>
        {
            ["expression"] = expression,
            ["anchor"] = "today"
        };
    }

    /// <summary>
    /// Matches named days by plain substring, from the farthest offset to the nearest. This
    /// ordering keeps a shorter token from shadowing a longer one that contains it.
    /// </summary>
    private static bool TryMatchNamedDayOffset(string input, out int offset, out string unit)
    {
        offset = 0;
        unit = "day";

        // "大后天" contains "后天" and "大前天" contains "前天", so the longer tokens must be checked first.
        // The longer tokens are given ±3, one day further than the shorter tokens.
        if (ContainsNamedDay(input, "大后天"))
        {
            offset = 3;
            return true;
        }

        if (ContainsNamedDay(input, "大前天"))
        {
            offset = -3;
            return true;
        }

        if (ContainsNamedDay(input, "后天") || ContainsNamedDay(input, "day after tomorrow"))
        {
            offset = 2;
            return true;
        }

        if (ContainsNamedDay(input, "前天"))
        {
            offset = -2;
            return true;
        }

        // "tomorrow" is checked only after "day after tomorrow", because the longer phrase
        // contains it.
        if (ContainsNamedDay(input, "明天") || ContainsNamedDay(input, "tomorrow"))
        {
            offset = 1;
            return true;
        }

        if (ContainsNamedDay(input, "昨天") || ContainsNamedDay(input, "yesterday"))
        {
            offset = -1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A case-insensitive substring test, so the token can sit anywhere in the input. For example,
    /// "昨天的会议" gives -1.
    /// </summary>
    private static bool ContainsNamedDay(string input, string token)
        => input.Contains(token, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Chinese future wording, e.g. "3天后" gives +3 day and "再过两周" gives +2 week. Both regexes are
    /// built anew on each call.
    /// </summary>
    private static bool TryMatchFutureChinese(string input, out int offset, out string unit)
    {
        offset = 0;
        unit = "day";

        var futurePattern = new Regex(
            NumGroup + @"\s*(天|日|周|星期|个?月)\s*(?:后|以后|之后)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (TryMatchSigned(futurePattern, input, past: false, out offset, out unit))
            return true;

        // Handles wording where the number follows the verb rather than preceding "后".
        var zaiguoPattern = new Regex(
            "(?:再过|过了)\\s*" + NumGroup + "\\s*(天|日|周|星期|个?月)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return TryMatchSigned(zaiguoPattern, input, past: false, out offset, out unit);
    }

    /// <summary>
    /// Shared matcher for the Chinese patterns. Example: "两周前" captures "两" → 2 and "周" → week, and
    /// past makes the offset -2.
    /// </summary>
    private static bool TryMatchSigned(Regex pattern, string input, bool past, out int offset, out string unit)
    {
        offset = 0;
        unit = "day";
        var match = pattern.Match(input);
        if (!match.Success)
            return false;

        if (!TryParseNumber(match.Groups[1].Value, out var magnitude) || magnitude == 0)
            return false;

        unit = NormalizeUnit(match.Groups[2].Value);
        offset = past ? -magnitude : magnitude;
        return true;
    }

    /// <summary>
    /// Accepts digits only. A digit run too large for int fails int.TryParse and returns false.
    /// </summary>
    private static bool TryMatchEnglish(Regex pattern, string input, bool past, out int offset, out string unit)
    {
        offset = 0;
        unit = "day";
        var match = pattern.Match(input);
        if (!match.Success)
            return false;

        if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var magnitude)
            || magnitude == 0)
        {
            return false;
        }

        unit = NormalizeUnit(match.Groups[2].Value);
        offset = past ? -magnitude : magnitude;
        return true;
    }

    /// <summary>
    /// Tries digits first, then the numeral table. Zero is rejected in both cases, so "0天前" and
    /// "零天前" never produce an offset. An unknown word or an overflowing digit run yields false with
    /// value 0.
    /// </summary>
    private static bool TryParseNumber(string raw, out int value)
    {
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return value != 0;

        if (ChineseNumerals.TryGetValue(raw, out value))
            return value != 0;

        value = 0;
        return false;
    }

    /// <summary>
    /// "weeks", "周" and "星期" map to week. Anything containing "月", or starting with "month", maps
    /// to month. Everything else, including "天", "日" and "days", maps to day.
    /// </summary>
    private static string NormalizeUnit(string raw)
    {
        var unit = (raw ?? "day").Trim().ToLowerInvariant();
        if (unit.StartsWith("week", StringComparison.Ordinal) || unit == "周" || unit == "星期")
            return "week";
        if (unit.StartsWith("month", StringComparison.Ordinal) || unit.Contains("月", StringComparison.Ordinal))
            return "month";
        return "day";
    }
}
