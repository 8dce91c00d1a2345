/*
 * Produces a canonical date/time reply by taking a snapshot from the given clock, or from a new
 * SystemClockService when none is passed. The reply is formatted in the language of the input.
 */
namespace Sydario.IntelligentRouting.SystemClock;

public static class SystemClockResponder
{
    public static string BuildReply(string userInput, ISystemClock? clock = null)
    {
        clock ??= new SystemClockService();
        var snapshot = SystemDateTimeFormatter.Capture(clock);
        return SystemDateTimeFormatter.BuildUserReply(userInput, snapshot);
    }

    public static string BuildReplyFromSnapshot(string userInput, SystemDateTimeSnapshot snapshot)
        => SystemDateTimeFormatter.BuildUserReply(userInput, snapshot);

    /// <summary>
    /// Replies only when IsCurrentDateTimeQuery accepts the input. Otherwise reply is empty and the
    /// method returns false.
    /// </summary>
    public static bool TryBuildReply(string? userInput, out string reply, ISystemClock? clock = null)
    {
        reply = string.Empty;
        if (!SystemClockIntent.IsCurrentDateTimeQuery(userInput))
            return false;

        reply = BuildReply(userInput ?? string.Empty, clock);
        return true;
    }
}
