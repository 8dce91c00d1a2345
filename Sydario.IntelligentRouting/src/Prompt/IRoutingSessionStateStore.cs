namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// In-process state of each routing session: last activity, last topic, and whether a
/// conversation digest is due.
/// </summary>
public interface IRoutingSessionStateStore
{
    /// <summary>True when the session is new or has been idle longer than the threshold.</summary>
    bool ShouldEmitContinuity(string userId, string? sessionId, TimeSpan idleThreshold);

    /// <summary>Marks the session active now, optionally with a preview of its last topic.</summary>
    void Touch(string userId, string? sessionId, string? lastTopicPreview = null);

    /// <summary>The last topic preview of the session, or null.</summary>
    string? GetLastTopic(string userId, string? sessionId);

    /// <summary>Marks that the user's conversation digest needs refreshing.</summary>
    void MarkDigestPending(string userId);

    /// <summary>Clears the digest-pending mark; true when it was set.</summary>
    bool TryConsumeDigestPending(string userId);
}
