namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// Holds the rolling digest (short summary) of each user's session.
/// </summary>
public interface ISessionRollingDigestStore
{
    /// <summary>The session's digest, or null when none is held.</summary>
    string? TryGet(string userId, string sessionId);

    /// <summary>Stores the session's digest; a blank digest is ignored.</summary>
    void Set(string userId, string sessionId, string digest);
}
