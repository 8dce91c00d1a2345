namespace Sydario.IntelligentRouting.SystemClock;

/// <summary>
/// Source of the current time, so time-dependent code can run against a fixed clock.
/// </summary>
public interface ISystemClock
{
    /// <summary>Current time in UTC.</summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>Current time in the local time zone.</summary>
    DateTimeOffset LocalNow { get; }

    /// <summary>The local time zone.</summary>
    TimeZoneInfo LocalTimeZone { get; }

    /// <summary>Current time in the given zone; a blank id means the local zone.</summary>
    DateTimeOffset GetZoned(string? timeZoneId = null);
}
