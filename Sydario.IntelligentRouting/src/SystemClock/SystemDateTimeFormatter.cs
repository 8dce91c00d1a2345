/*
 * Takes one reading of an ISystemClock and packages it into a SystemDateTimeSnapshot: ISO strings
 * for UTC and local time, the zone id and display name, Unix seconds, and Chinese and English
 * human-readable forms. BuildUserReply chooses Chinese or English according to whether the input
 * contains CJK ideographs. ToDictionary flattens a snapshot into nested dictionaries for tool
 * output.
 */
using System.Globalization;

namespace Sydario.IntelligentRouting.SystemClock;

/// <summary>
/// Formats host clock values for reports and tool output.
/// </summary>
public static class SystemDateTimeFormatter
{
    public const string TimeSourceSystemClock = "system_clock";
    public const string TimeSourceTool = "system_datetime_tool";

    /// <summary>
    /// A null clock throws. A non-blank zone id is looked up, so an unknown id throws. UTC and
    /// local time come from separate clock calls.
    /// </summary>
    public static SystemDateTimeSnapshot Capture(
        ISystemClock clock,
        string? timeZoneId = null,
        string timeSource = TimeSourceSystemClock)
    {
        ArgumentNullException.ThrowIfNull(clock);

        TimeZoneInfo tz;
        DateTimeOffset local;
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            tz = clock.LocalTimeZone;
            local = clock.LocalNow;
        }
        else
        {
            tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
            local = clock.GetZoned(timeZoneId);
        }

        // UnixSeconds and UtcIso come from this single UTC value, so they describe the same
        // instant.
        var utc = clock.UtcNow.ToUniversalTime();

        return new SystemDateTimeSnapshot
        {
            UtcIso = utc.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture),
            LocalIso = local.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture),
            TimeZoneId = tz.Id,
            TimeZoneDisplayName = tz.DisplayName,
            UnixSeconds = utc.ToUnixTimeSeconds(),
            FormattedZh = FormatZh(local),
            FormattedEn = FormatEn(local),
            TimeSource = timeSource
        };
    }

    /// <summary>
    /// Renders year年month月day日, then the zh-CN weekday name, then 24-hour time.
    /// </summary>
    public static string FormatZh(DateTimeOffset local)
    {
        var week = ZhCn.DateTimeFormat.GetDayName(local.DayOfWeek);
        return $"{local:yyyy年M月d日} {week} {local:HH:mm:ss}";
    }

    /// <summary>
    /// English long form with the weekday and month names from en-US and 24-hour time.
    /// </summary>
    public static string FormatEn(DateTimeOffset local)
        => local.ToString("dddd, MMMM d, yyyy 'at' HH:mm:ss", EnUs);

    public static string BuildUserReply(string userInput, SystemDateTimeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Input with no CJK ideographs, including null, gets the English reply.
        if (!ContainsCjk(userInput ?? string.Empty))
        {
            return $"The current date and time is {snapshot.FormattedEn} (time zone: {snapshot.TimeZoneId}).";
        }

        return $"当前时间是：{snapshot.FormattedZh}（时区：{snapshot.TimeZoneId}）。";
    }

    /// <summary>
    /// Checks only the CJK Unified Ideographs block U+4E00–U+9FFF. Kana, Hangul and extension-block
    /// characters do not count, so kana-only text gets the English reply.
    /// </summary>
    public static bool ContainsCjk(string text)
    {
        foreach (var c in text)
        {
            if (c is >= '\u4E00' and <= '\u9FFF')
                return true;
        }

        return false;
    }

    private static readonly CultureInfo ZhCn = CultureInfo.GetCultureInfo("zh-CN");
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");
}

/// <summary>
/// Immutable result of one clock reading. Every member must be set when the snapshot is created.
/// </summary>
public sealed class SystemDateTimeSnapshot
{
    public required string UtcIso { get; init; }

    public required string LocalIso { get; init; }

    public required string TimeZoneId { get; init; }

    public required string TimeZoneDisplayName { get; init; }

    public required long UnixSeconds { get; init; }

    public required string FormattedZh { get; init; }

    public required string FormattedEn { get; init; }

    public required string TimeSource { get; init; }

    /// <summary>
    /// "unix" holds the long seconds value. The two human-readable forms are nested under
    /// "formatted" with keys "zh" and "en".
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
        => new()
        {
            ["utc"] = UtcIso,
            ["local"] = LocalIso,
            ["timeZoneId"] = TimeZoneId,
            ["timeZoneDisplayName"] = TimeZoneDisplayName,
            ["unix"] = UnixSeconds,
            ["formatted"] = new Dictionary<string, object?>
            {
                ["zh"] = FormattedZh,
                ["en"] = FormattedEn
            },
            ["timeSource"] = TimeSource
        };
}
