/*
 * Keeps in-memory, per-instance routing state in concurrent dictionaries. It records when each
 * user and session was last touched, with a short topic preview, and keeps a set of users with a
 * pending digest. ShouldEmitContinuity and GetLastTopic read what Touch writes. MarkDigestPending
 * and TryConsumeDigestPending form a one-shot flag per user.
 */
using System.Collections.Concurrent;

namespace Sydario.IntelligentRouting.Prompt;

public sealed class RoutingSessionStateStore : IRoutingSessionStateStore
{
    private readonly ConcurrentDictionary<string, SessionEntry> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _digestPending = new(StringComparer.Ordinal);

    public bool ShouldEmitContinuity(string userId, string? sessionId, TimeSpan idleThreshold)
    {
        var key = Key(userId, sessionId);
        if (!_sessions.TryGetValue(key, out var entry))
        {
            return true;
        }

        // Example: with a four-hour threshold, an entry touched five hours ago gives true and one
        // touched an hour ago gives false.
        return DateTime.UtcNow - entry.LastTouchedUtc >= idleThreshold;
    }

    public void Touch(string userId, string? sessionId, string? lastTopicPreview = null)
    {
        var key = Key(userId, sessionId);
        _sessions.AddOrUpdate(
            key,
            _ => new SessionEntry
            {
                LastTouchedUtc = DateTime.UtcNow,
                LastTopicPreview = Truncate(lastTopicPreview)
            },
            (_, existing) =>
            {
                existing.LastTouchedUtc = DateTime.UtcNow;
                // A blank preview refreshes the timestamp but keeps the previous topic.
                if (!string.IsNullOrWhiteSpace(lastTopicPreview))
                {
                    existing.LastTopicPreview = Truncate(lastTopicPreview);
                }
                return existing;
            });
    }

    public string? GetLastTopic(string userId, string? sessionId)
    {
        var key = Key(userId, sessionId);
        return _sessions.TryGetValue(key, out var entry) ? entry.LastTopicPreview : null;
    }

    public void MarkDigestPending(string userId)
    {
        if (!string.IsNullOrWhiteSpace(userId))
        {
            _digestPending[userId] = 1;
        }
    }

    public bool TryConsumeDigestPending(string userId)
    {
        // Returns true at most once per mark, because the removal clears the flag.
        return !string.IsNullOrWhiteSpace(userId) && _digestPending.TryRemove(userId, out _);
    }

    /// <summary>
    /// A null session id maps to "_", giving for example "u1|_".
    /// </summary>
    private static string Key(string userId, string? sessionId) =>
        $"{userId}|{sessionId ?? "_"}";

    private static string? Truncate(string? text, int max = 120)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var t = text.Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }

    private sealed class SessionEntry
    {
        public DateTime LastTouchedUtc { get; set; }
        public string? LastTopicPreview { get; set; }
    }
}
