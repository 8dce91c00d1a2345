namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// Builds the short continuity header (who I am, last topic, recent digest) for a new or long
/// idle session.
/// </summary>
public interface IContinuityHeaderBuilder
{
    /// <summary>The header text, or null when the session does not need one.</summary>
    Task<string?> BuildIfNeededAsync(
        string userId,
        string? sessionId,
        PersonaContext persona,
        string locale,
        CancellationToken cancellationToken = default);
}
