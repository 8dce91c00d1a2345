/*
 * Rewrites Chinese relative-day words and 下周X / 本周X weekday phrases into yyyy-MM-dd dates computed
 * from a reference time, and records each matched phrase with its resolved date. Numeric dates
 * such as 10/3 or 2026-10-3 are read from the original text into the same map but are left
 * unchanged in the output text. Weeks run Monday to Sunday through StartOfWeek, and NextOrSame
 * then moves forward to the wanted weekday. All work is synchronous, and the result is returned as
 * an already completed Task.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Memory;

/// <summary>
/// 时间标准化实现（处理相对时间 -> 绝对时间）
/// </summary>
public sealed class TemporalNormalizer : ITemporalNormalizer
{
    private static readonly Regex TomorrowRegex = new(@"明天|翌日", RegexOptions.Compiled);
    private static readonly Regex TodayRegex = new(@"今天|今日", RegexOptions.Compiled);
    private static readonly Regex YesterdayRegex = new(@"昨天|昨日", RegexOptions.Compiled);
    private static readonly Regex AfterTomorrowRegex = new(@"后天", RegexOptions.Compiled);
    private static readonly Regex BeforeYesterdayRegex = new(@"前天", RegexOptions.Compiled);
    private static readonly Regex NextWeekdayRegex = new(@"下周([一二三四五六日天])", RegexOptions.Compiled);
    private static readonly Regex ThisWeekdayRegex = new(@"本周([一二三四五六日天])", RegexOptions.Compiled);
    private static readonly Regex NextWeekRegex = new(@"下周", RegexOptions.Compiled);
    private static readonly Regex ThisWeekRegex = new(@"本周", RegexOptions.Compiled);
    /// <summary>
    /// The year group is optional, so both 10/3 and 2026-10-3 match, and the two separators may be
    /// mixed.
    /// </summary>
    private static readonly Regex SpecificDateRegex = new(@"(?:(\d{4})[/-])?(\d{1,2})[/-](\d{1,2})", RegexOptions.Compiled);

    public Task<TemporalNormalizationResult> NormalizeAsync(
        string text,
        DateTime? referenceTime = null,
        CancellationToken cancellationToken = default)
    {
        // The reference defaults to local time, and only its date part is used for the relative
        // phrases.
        var reference = referenceTime ?? DateTime.Now;
        var normalized = text;
        var times = new Dictionary<string, DateTime>();

        // 明天
        if (TomorrowRegex.IsMatch(normalized))
        {
            var date = reference.Date.AddDays(1);
            // Only the first match's text becomes the key, while Replace rewrites every
            // occurrence; in "明天或翌日" both words become the same date, but only "明天" is recorded.
            times[TomorrowRegex.Match(normalized).Value] = date;
            normalized = TomorrowRegex.Replace(normalized, date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }

        // 后天
        if (AfterTomorrowRegex.IsMatch(normalized))
        {
            var date = reference.Date.AddDays(2);
            times[AfterTomorrowRegex.Match(normalized).Value] = date;
            normalized = AfterTomorrowRegex.Replace(normalized, date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }

        // 昨天
        if (YesterdayRegex.IsMatch(normalized))
        {
            var date = reference.Date.AddDays(-1);
            times[YesterdayRegex.Match(normalized).Value] = date;
            normalized = YesterdayRegex.Replace(normalized, date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }

        // 前天
        if (BeforeYesterdayRegex.IsMatch(normalized))
        {
            var date = reference.Date.AddDays(-2);
            times[BeforeYesterdayRegex.Match(normalized).Value] = date;
            normalized = BeforeYesterdayRegex.Replace(normalized, date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }

        // 今天
        if (TodayRegex.IsMatch(normalized))
        {
            var date = reference.Date;
            times[TodayRegex.Match(normalized).Value] = date;
            normalized = TodayRegex.Replace(normalized, date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }

        // 下周X
        normalized = NextWeekdayRegex.Replace(normalized, m =>
        {
            var day = ChineseWeekdayToDotNet(m.Groups[1].Value);
            // Example: on a Wednesday, StartOfWeek gives the Monday two days earlier, adding 7
            // gives next Monday, and 下周三 then lands on the Wednesday seven days after the
            // reference.
            var nextMonday = StartOfWeek(reference.Date).AddDays(7);
            var date = NextOrSame(nextMonday, day);
            times[m.Value] = date;
            return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        });

        // 本周X
        normalized = ThisWeekdayRegex.Replace(normalized, m =>
        {
            var day = ChineseWeekdayToDotNet(m.Groups[1].Value);
            var monday = StartOfWeek(reference.Date);
            // 本周X can resolve to a past day: 本周一 on a Wednesday gives the Monday two days before.
            var date = NextOrSame(monday, day);
            times[m.Value] = date;
            return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        });

        // 绝对日期：10/3 或 2026-10-3
        // Read from the original text, so the dates written in above are not counted again.
        foreach (Match match in SpecificDateRegex.Matches(text))
        {
            if (match.Success)
            {
                var yearPart = match.Groups[1].Value;
                var month = int.Parse(match.Groups[2].Value);
                var day = int.Parse(match.Groups[3].Value);
                // A date written without a year takes the reference year.
                var year = string.IsNullOrEmpty(yearPart) ? reference.Year : int.Parse(yearPart);

                DateTime date;
                try
                {
                    // The constructor throws for an impossible month, day or year (month 13, day
                    // 30 in February, year 0), and the catch turns that into a skip.
                    date = new DateTime(year, month, day);
                }
                catch
                {
                    // Invalid dates such as 2/30 are skipped.
                    continue;
                }

                // The same date text written twice maps to one key holding the same date.
                times[match.Value] = date;
            }
        }

        return Task.FromResult(new TemporalNormalizationResult
        {
            NormalizedText = normalized,
            AbsoluteTimes = times,
            OriginalText = text,
            ReferenceTime = reference
        });
    }

    /// <summary>
    /// The regex group only captures the listed characters, and both 日 and 天 mean Sunday.
    /// </summary>
    private static DayOfWeek ChineseWeekdayToDotNet(string chineseDay) => chineseDay switch
    {
        "一" => DayOfWeek.Monday,
        "二" => DayOfWeek.Tuesday,
        "三" => DayOfWeek.Wednesday,
        "四" => DayOfWeek.Thursday,
        "五" => DayOfWeek.Friday,
        "六" => DayOfWeek.Saturday,
        "日" or "天" => DayOfWeek.Sunday,
        _ => DayOfWeek.Monday
    };

    private static DateTime StartOfWeek(DateTime date)
    {
        // The +7 keeps the value non-negative when the day is Sunday (0): (0 - 1 + 7) % 7 = 6, so
        // Sunday steps back six days to that week's Monday.
        var diff = ((int)date.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return date.AddDays(-diff).Date;
    }

    private static DateTime NextOrSame(DateTime start, DayOfWeek target)
    {
        // Gives 0 when the start is already the target day; from Monday to Sunday it is (0 - 1 +
        // 7) % 7 = 6 days forward.
        var daysUntil = ((int)target - (int)start.DayOfWeek + 7) % 7;
        return start.AddDays(daysUntil);
    }
}
