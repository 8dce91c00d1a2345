/*
 * Holds one fixed instant, stored in UTC when the clock is built, so every read returns the same
 * time. Local and zoned views are converted from that instant on each read, using UTC when no
 * local zone is given.
 */
namespace Sydario.IntelligentRouting.SystemClock;

/// <summary>
/// 测试与契约固定时钟实现。
/// </summary>
public sealed class FixedSystemClock : ISystemClock
{
    private readonly DateTimeOffset _utcNow;
    private readonly TimeZoneInfo _localTimeZone;

    public FixedSystemClock(
        DateTimeOffset utcNow,
        TimeZoneInfo? localTimeZone = null)
    {
        _utcNow = utcNow.ToUniversalTime();
        _localTimeZone = localTimeZone ?? TimeZoneInfo.Utc;
    }

    public DateTimeOffset UtcNow => _utcNow;

    public DateTimeOffset LocalNow
    {
        get
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(_utcNow.UtcDateTime, _localTimeZone);
            // The offset is taken at the converted local time, so a zone with daylight saving gets
            // the offset in force at that moment, not today's offset.
            return new DateTimeOffset(local, _localTimeZone.GetUtcOffset(local));
        }
    }

    public TimeZoneInfo LocalTimeZone => _localTimeZone;

    public DateTimeOffset GetZoned(string? timeZoneId = null)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return LocalNow;
        // An unknown id makes FindSystemTimeZoneById throw TimeZoneNotFoundException instead of
        // falling back to the local zone.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
        var converted = TimeZoneInfo.ConvertTimeFromUtc(_utcNow.UtcDateTime, tz);
        return new DateTimeOffset(converted, tz.GetUtcOffset(converted));
    }
}
