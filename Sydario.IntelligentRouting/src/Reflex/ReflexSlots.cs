/*
 * Defines the slot names that reflex templates may use and turns two tool outputs into slot
 * dictionaries. A system clock snapshot yields the local time, date and weekday, and a date
 * resolution payload yields the resolved date and weekday. Both dictionaries use ordinal keys. The
 * Whitelisted set is what ReflexTemplateFiller checks to decide whether a marker still needs
 * filling.
 */
using System.Globalization;
using Sydario.IntelligentRouting.SystemClock;

namespace Sydario.IntelligentRouting.Reflex;

/// <summary>
/// 反射模板可用的占位槽名。
/// </summary>
public static class ReflexSlots
{
    public const string ClockLocal = "clock_local";
    public const string DateLocal = "date_local";
    public const string WeekdayLocal = "weekday_local";
    public const string ResolvedDate = "resolved_date";
    public const string ResolvedWeekday = "resolved_weekday";

    /// <summary>
    /// Ordinal comparison, so slot names match only in their exact lowercase form.
    /// </summary>
    public static readonly IReadOnlySet<string> Whitelisted = new HashSet<string>(StringComparer.Ordinal)
    {
        ClockLocal,
        DateLocal,
        WeekdayLocal,
        ResolvedDate,
        ResolvedWeekday
    };

    /// <summary>从 system_datetime 工具快照构造槽位。</summary>
    public static Dictionary<string, string> FromSystemDateTimeSnapshot(SystemDateTimeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Parsing keeps the snapshot's own offset, and an unparseable LocalIso throws instead of
        // producing empty slots.
        var local = DateTimeOffset.Parse(snapshot.LocalIso, CultureInfo.InvariantCulture);
        var zh = CultureInfo.GetCultureInfo("zh-CN");
        // Weekday names come from the zh-CN culture so they match the Chinese date pattern used
        // below.
        var weekday = zh.DateTimeFormat.GetDayName(local.DayOfWeek);

        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ClockLocal] = local.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            [DateLocal] = local.ToString("yyyy年M月d日", zh),
            [WeekdayLocal] = weekday
        };
    }

    /// <summary>从 date_resolve 工具的 Data 字典构造槽位。</summary>
    public static Dictionary<string, string> FromDateResolvePayload(
        IReadOnlyDictionary<string, object>? payload)
    {
        // Despite the nullable parameter type, a null payload throws.
        ArgumentNullException.ThrowIfNull(payload);

        var formattedZh = payload.TryGetValue("formatted_zh", out var fz)
            ? fz?.ToString() ?? string.Empty
            : string.Empty;

        // The date is the text before the first space of formatted_zh; only when that is empty is
        // resolved_date parsed and reformatted in the same Chinese pattern.
        var datePart = ExtractDatePart(formattedZh);
        if (string.IsNullOrWhiteSpace(datePart) && payload.TryGetValue(ResolvedDate, out var rd))
        {
            if (DateTime.TryParse(rd?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                datePart = parsed.ToString("yyyy年M月d日", CultureInfo.GetCultureInfo("zh-CN"));
            }
        }

        var weekdayPart = ExtractWeekdayPart(formattedZh);
        // The ISO fallback for the weekday is tried only when some date was found, so a payload
        // with no usable date yields two empty values.
        if (string.IsNullOrWhiteSpace(weekdayPart) && !string.IsNullOrWhiteSpace(datePart))
        {
            weekdayPart = TryWeekdayFromIso(payload);
        }

        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ResolvedDate] = datePart,
            [ResolvedWeekday] = weekdayPart
        };
    }

    private static string ExtractDatePart(string formattedZh)
    {
        if (string.IsNullOrWhiteSpace(formattedZh))
        {
            return string.Empty;
        }

        var split = formattedZh.IndexOf(' ');
        // A leading space gives split 0, so the whole trimmed string is kept instead of an empty
        // prefix.
        return split > 0 ? formattedZh[..split].Trim() : formattedZh.Trim();
    }

    private static string ExtractWeekdayPart(string formattedZh)
    {
        if (string.IsNullOrWhiteSpace(formattedZh))
        {
            return string.Empty;
        }

        var tokens = formattedZh.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The last token is taken, so with three space-separated tokens the weekday is the third,
        // and a single token yields no weekday.
        return tokens.Length >= 2 ? tokens[^1].Trim() : string.Empty;
    }

    private static string TryWeekdayFromIso(IReadOnlyDictionary<string, object> payload)
    {
        if (!payload.TryGetValue(ResolvedDate, out var iso))
        {
            return string.Empty;
        }

        if (!DateTime.TryParse(iso?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return string.Empty;
        }

        return CultureInfo.GetCultureInfo("zh-CN")
            .DateTimeFormat.GetDayName(date.DayOfWeek);
    }
}
