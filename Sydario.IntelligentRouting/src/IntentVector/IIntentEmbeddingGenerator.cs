namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>
/// Turns short user text into an intent embedding for the intent skill index.
/// </summary>
public interface IIntentEmbeddingGenerator
{
    /// <summary>The embedding model used.</summary>
    string ModelId { get; }

    /// <summary>Whether vectors of this dimension may be stored in the index.</summary>
    bool CanPersist(int dimension);

    /// <summary>The embedding of the text, or null when none is available.</summary>
    Task<IntentEmbedding?> EmbedAsync(string text, CancellationToken cancellationToken = default);
}
