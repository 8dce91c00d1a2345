/*
 * Keeps chunk embeddings in a process-local concurrent dictionary keyed by chunk id and answers
 * per-user similarity searches by scoring every stored vector with cosine similarity. Upserts
 * store a copy of the vector, deletes remove entries by document or by chunk id, and SearchAsync
 * filters by exact user id and matching dimension before returning the highest scores. EnsureAsync
 * has nothing to prepare and completes at once.
 */
using System.Collections.Concurrent;

namespace Sydario.Knowledge.Embedding;

public sealed class InMemoryKnowledgeVectorStore : IKnowledgeVectorStore
{
    public const string DefaultCollectionName = "sydario_kb_chunks";

    public string CollectionName { get; }

    /// <summary>
    /// One entry per chunk id, so a second upsert for the same id replaces the earlier vector
    /// instead of adding a duplicate.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Entry> _byChunk = new();

    public InMemoryKnowledgeVectorStore(string? collectionName = null)
    {
        // Null, empty or whitespace-only names fall back to the default collection name.
        CollectionName = string.IsNullOrWhiteSpace(collectionName) ? DefaultCollectionName : collectionName;
    }

    public Task EnsureAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task UpsertAsync(
        Guid chunkId,
        string userId,
        Guid documentId,
        float[] embedding,
        CancellationToken cancellationToken = default,
        string? embeddingModel = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null or empty vector is skipped, so the chunk keeps whatever entry it already had.
        if (embedding == null || embedding.Length == 0)
            return Task.CompletedTask;

        // Cloning means later writes by the caller into its array cannot change the stored vector.
        _byChunk[chunkId] = new Entry(chunkId, userId, documentId, (float[])embedding.Clone());
        return Task.CompletedTask;
    }

    public Task DeleteByDocumentAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        // ConcurrentDictionary allows removal during enumeration; the enumeration is not a
        // snapshot, so entries added meanwhile may or may not be seen.
        foreach (var kv in _byChunk)
        {
            if (kv.Value.DocumentId == documentId)
                _byChunk.TryRemove(kv.Key, out _);
        }

        return Task.CompletedTask;
    }

    public Task DeleteByChunkIdsAsync(IEnumerable<Guid> chunkIds, CancellationToken cancellationToken = default)
    {
        foreach (var id in chunkIds)
            _byChunk.TryRemove(id, out _);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<KnowledgeVectorHit>> SearchAsync(
        string userId,
        float[] queryEmbedding,
        int topK,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A non-positive topK becomes 8, then the value is clamped to 1..50; for example 0 gives 8
        // and 200 gives 50.
        topK = Math.Clamp(topK <= 0 ? 8 : topK, 1, 50);

        if (queryEmbedding == null || queryEmbedding.Length == 0)
            return Task.FromResult<IReadOnlyList<KnowledgeVectorHit>>([]);

        var scored = new List<(KnowledgeVectorHit Hit, double Score)>();
        foreach (var e in _byChunk.Values)
        {
            if (!string.Equals(e.UserId, userId, StringComparison.Ordinal))
                continue;
            // Vectors of another dimension cannot be compared and are left out rather than scored
            // as 0.
            if (e.Embedding.Length != queryEmbedding.Length)
                continue;

            var sim = Cosine(queryEmbedding, e.Embedding);
            scored.Add((new KnowledgeVectorHit
            {
                ChunkId = e.ChunkId,
                DocumentId = e.DocumentId,
                UserId = e.UserId,
                Score = sim
            }, sim));
        }

        IReadOnlyList<KnowledgeVectorHit> result = scored
            .OrderByDescending(h => h.Score)
            .Take(topK)
            .Select(h => h.Hit)
            .ToList();
        return Task.FromResult(result);
    }

    /// <summary>
    /// Returns a value in -1..1, or 0 for mismatched or empty arrays and zero-length vectors; for
    /// a=[1,0] and b=[1,1], dot=1, na=1, nb=2, giving 1/(1·√2) ≈ 0.707.
    /// </summary>
    public static double Cosine(float[] a, float[] b)
    {
        if (a.Length != b.Length || a.Length == 0)
            return 0;

        // Sums are kept in double so rounding does not build up over long float vectors.
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }

        if (na <= 0 || nb <= 0) return 0;
        return dot / (Math.Sqrt(na) * Math.Sqrt(nb));
    }

    private sealed record Entry(Guid ChunkId, string UserId, Guid DocumentId, float[] Embedding);
}

public sealed class KnowledgeVectorHit
{
    public Guid ChunkId { get; init; }
    public Guid DocumentId { get; init; }
    public string UserId { get; init; } = "";
    /// <summary>
    /// Holds the cosine similarity computed by SearchAsync.
    /// </summary>
    public double Score { get; init; }
}
