namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>
/// Grows the intent skill index with phrases that were routed successfully.
/// </summary>
public interface IIntentExemplarGrowth
{
    /// <summary>Appends the request's text as a positive exemplar; true when it was written.</summary>
    Task<bool> TryAppendPositiveExemplarAsync(IntentAppendRequest request, CancellationToken cancellationToken = default);
}
