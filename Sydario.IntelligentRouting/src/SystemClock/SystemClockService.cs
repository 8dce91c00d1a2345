/*
 * Reads the host's current time as UTC, as local time, or converted into a named system time zone.
 */
namespace Sydario.IntelligentRouting.SystemClock;

/// <summary>
/// Default system clock using the host's current local time and UTC.
/// </summary>
public sealed class SystemClockService : ISystemClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public DateTimeOffset LocalNow => DateTimeOffset.Now;

    public TimeZoneInfo LocalTimeZone => TimeZoneInfo.Local;

    /// <summary>
    /// A blank id returns local time. Otherwise the current UTC time is converted into the named
    /// zone, and FindSystemTimeZoneById throws for an unknown id. The offset is taken at the
    /// converted moment, so daylight saving time applies.
    /// </summary>
    public DateTimeOffset GetZoned(string? timeZoneId = null)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return LocalNow;

        var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
        var utc = UtcNow.UtcDateTime;
        var zoned = TimeZoneInfo.ConvertTimeFromUtc(utc, tz);
        var offset = tz.GetUtcOffset(zoned);
        return new DateTimeOffset(zoned, offset);
    }
}
