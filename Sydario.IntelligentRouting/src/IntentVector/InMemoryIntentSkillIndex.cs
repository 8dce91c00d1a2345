namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>
/// In-process intent skill index: one entry per kind and normalized text, searched by cosine
/// similarity. Thread-safe.
/// </summary>
public sealed class InMemoryIntentSkillIndex : IIntentSkillIndex
{
    private sealed record Entry(string Kind, string Text, float[] Vector, string Source);

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public int Count => _entries.Count;

    public Task<bool> UpsertAsync(string kind, string text, float[] vector, string source,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var normalized = IntentVectorMath.Normalize(text);
        if (string.IsNullOrWhiteSpace(kind) || normalized.Length == 0 || vector is null || vector.Length == 0)
            return Task.FromResult(false);

        // The same kind and text replace the earlier entry instead of adding a second one.
        var id = IntentVectorMath.MemoryId(kind, normalized);
        _entries[id] = new Entry(kind, normalized, IntentVectorMath.NormalizeVector(vector), source ?? string.Empty);
        return Task.FromResult(true);
    }

    public Task<IReadOnlyList<IntentSearchHit>> SearchAsync(float[] vector, int topK,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (vector is null || vector.Length == 0 || topK <= 0)
            return Task.FromResult<IReadOnlyList<IntentSearchHit>>(Array.Empty<IntentSearchHit>());

        // Entries of another dimension cannot be compared and are left out; best score first.
        IReadOnlyList<IntentSearchHit> hits = _entries.Values
            .Where(e => e.Vector.Length == vector.Length)
            .Select(e => new IntentSearchHit(e.Kind, e.Text, IntentVectorMath.Cosine(vector, e.Vector)))
            .OrderByDescending(h => h.Score)
            .Take(topK)
            .ToList();
        return Task.FromResult(hits);
    }
}
