namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>
/// Recognises a template kind (clock, relative date ...) by nearest-neighbour search over intent
/// exemplar embeddings.
/// </summary>
public interface IIntentVectorMatcher
{
    /// <summary>The best matching kind, or null on a miss or when embeddings are unavailable.</summary>
    Task<IntentVectorMatch?> TryMatchAsync(
        string userText,
        CancellationToken cancellationToken = default,
        string? userId = null,
        string? sessionId = null);
}
