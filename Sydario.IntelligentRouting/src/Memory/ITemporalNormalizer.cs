namespace Sydario.IntelligentRouting.Memory;

/// <summary>
/// Rewrites relative time expressions (tomorrow, next Monday ...) in text as absolute dates.
/// </summary>
public interface ITemporalNormalizer
{
    /// <summary>Normalizes the text against the reference time (local now when null).</summary>
    Task<TemporalNormalizationResult> NormalizeAsync(
        string text,
        DateTime? referenceTime = null,
        CancellationToken cancellationToken = default);
}
