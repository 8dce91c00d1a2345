namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// Looks up a short preview of the user's most recent conversation digest (implemented by the
/// memory part).
/// </summary>
public interface ILatestDigestLookup
{
    /// <summary>The preview, or null when the user has no digest.</summary>
    Task<string?> GetLatestDigestPreviewAsync(string userId, CancellationToken cancellationToken = default);
}
