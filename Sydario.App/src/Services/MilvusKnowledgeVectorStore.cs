/*
 * Stores and searches knowledge-base chunk vectors in a Milvus collection through IMilvusService,
 * with each search limited to one user. EnsureAsync sets the collection's vector size from the
 * embedder's Dim, and the vectors later passed to UpsertAsync and SearchAsync must have that
 * length. Both of those copy the incoming vector and scale it to unit length before it reaches
 * Milvus, so stored and query vectors are compared at the same scale. When the service returns
 * false, the class only logs it. SearchAsync also catches exceptions and returns an empty list.
 */
using Sydario.Knowledge.Embedding;
using Microsoft.Extensions.Logging;
using WslContainerd.Milvus;
using WslContainerd.Milvus.Models;

namespace Sydario.App.Services;

/// <summary>
/// 将知识库 chunk 向量写入 Milvus。
/// 集合名默认 <c>sydario_kb_chunks</c>。
/// </summary>
public sealed class MilvusKnowledgeVectorStore : IKnowledgeVectorStore
{
    /// <summary>知识库 chunk 向量集合名。</summary>
    public const string DefaultCollectionName = "sydario_kb_chunks";

    private readonly WslContainerd.Milvus.IMilvusService _milvus;
    /// <summary>
    /// Only its Dim (collection size) and ModelId (default model label on each row) are used; this
    /// class never asks it to embed text.
    /// </summary>
    private readonly IKnowledgeEmbeddingGenerator _embedder;
    private readonly ILogger<MilvusKnowledgeVectorStore>? _logger;

    public string CollectionName { get; }

    public MilvusKnowledgeVectorStore(
        WslContainerd.Milvus.IMilvusService milvus,
        IKnowledgeEmbeddingGenerator embedder,
        ILogger<MilvusKnowledgeVectorStore>? logger = null,
        string? collectionName = null)
    {
        _milvus = milvus ?? throw new ArgumentNullException(nameof(milvus));
        _embedder = embedder ?? throw new ArgumentNullException(nameof(embedder));
        _logger = logger;
        // A null or blank name falls back to DefaultCollectionName, so every method here addresses
        // the same collection.
        CollectionName = string.IsNullOrWhiteSpace(collectionName) ? DefaultCollectionName : collectionName;
    }

    public async Task EnsureAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A non-positive Dim falls back to 1536, the same default the embedding adapter uses.
        var dim = _embedder.Dim > 0 ? _embedder.Dim : 1536;
        var ok = await _milvus.EnsureKnowledgeCollectionAsync(
                CollectionName,
                dim,
                m => _logger?.LogInformation("{Msg}", m))
            .ConfigureAwait(false);
        // A false result is only logged and the method completes normally, so callers get no
        // signal that the collection is unusable.
        if (!ok)
        {
            _logger?.LogWarning("EnsureKnowledgeCollectionAsync returned false for {Collection}", CollectionName);
        }
    }

    public async Task UpsertAsync(
        Guid chunkId,
        string userId,
        Guid documentId,
        float[] embedding,
        CancellationToken cancellationToken = default,
        string? embeddingModel = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Null or empty embeddings are skipped without writing or logging anything.
        if (embedding is not { Length: > 0 })
        {
            return;
        }

        var v = (float[])embedding.Clone();
        NormalizeInPlace(v);

        // Ids use the hyphenated "D" form, the same form DeleteByDocumentAsync passes. A null
        // userId is stored as an empty string, and a blank model name falls back to the embedder's
        // ModelId.
        var row = new KnowledgeChunkVectorRow
        {
            ChunkId = chunkId.ToString("D"),
            UserId = userId ?? string.Empty,
            DocumentId = documentId.ToString("D"),
            EmbeddingModel = string.IsNullOrWhiteSpace(embeddingModel)
                ? _embedder.ModelId
                : embeddingModel,
            Vector = v
        };

        var ok = await _milvus.UpsertKnowledgeChunksAsync(
                CollectionName,
                [row],
                m => _logger?.LogInformation("{Msg}", m))
            .ConfigureAwait(false);
        if (!ok)
        {
            _logger?.LogWarning("UpsertKnowledgeChunksAsync failed for chunk {ChunkId}", chunkId);
        }
    }

    /// <summary>
    /// Deletes by the document id in "D" form, matching how UpsertAsync wrote it. A failure is only
    /// logged.
    /// </summary>
    public async Task DeleteByDocumentAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ok = await _milvus.DeleteKnowledgeChunksByDocumentAsync(
                CollectionName,
                documentId.ToString("D"),
                m => _logger?.LogInformation("{Msg}", m))
            .ConfigureAwait(false);
        if (!ok)
        {
            _logger?.LogWarning("DeleteKnowledgeChunksByDocumentAsync failed for {DocumentId}", documentId);
        }
    }

    public Task DeleteByChunkIdsAsync(IEnumerable<Guid> chunkIds, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _logger?.LogDebug(
            "DeleteByChunkIdsAsync not implemented for Milvus KB store; skipped ({Count} ids)",
            chunkIds?.Count() ?? 0);
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<KnowledgeVectorHit>> SearchAsync(
        string userId,
        float[] queryEmbedding,
        int topK,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A blank userId or an empty query returns an empty list without calling Milvus.
        if (string.IsNullOrWhiteSpace(userId) || queryEmbedding is not { Length: > 0 })
        {
            return Array.Empty<KnowledgeVectorHit>();
        }

        try
        {
            // Cloned and normalized the same way as stored vectors so the caller's array is
            // untouched. topK is passed through unchecked.
            var q = (float[])queryEmbedding.Clone();
            NormalizeInPlace(q);
            var raw = await _milvus.SearchKnowledgeChunksAsync(
                    CollectionName,
                    q,
                    topK,
                    userId,
                    m => _logger?.LogInformation("{Msg}", m))
                .ConfigureAwait(false);

            if (raw is null || raw.Length == 0)
            {
                return Array.Empty<KnowledgeVectorHit>();
            }

            var hits = new List<KnowledgeVectorHit>(raw.Length);
            foreach (var h in raw)
            {
                // Hits whose chunk id isn't a Guid are dropped. An unparseable document id leaves
                // did as Guid.Empty.
                if (!Guid.TryParse(h.ChunkId, out var cid))
                {
                    continue;
                }

                Guid.TryParse(h.DocumentId, out var did);
                // Turns distance into a score in (0, 1] where larger means closer: distance 0
                // gives 1.0, 1 gives 0.5, 3 gives 0.25. Negative distances are clamped to 0 and
                // score 1.0.
                var score = 1.0 / (1.0 + Math.Max(0, (double)h.Distance));
                hits.Add(new KnowledgeVectorHit
                {
                    ChunkId = cid,
                    DocumentId = did,
                    UserId = h.UserId ?? userId,
                    Score = score
                });
            }

            return hits;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "MilvusKnowledgeVectorStore.SearchAsync failed; returning empty");
            return Array.Empty<KnowledgeVectorHit>();
        }
    }

    /// <summary>
    /// Scales v to unit length using a double accumulator: [3, 4] has sum 25 and norm 5, and
    /// becomes [0.6, 0.8]. An all-zero vector has norm 0 and is returned unchanged instead of being
    /// divided by zero.
    /// </summary>
    private static void NormalizeInPlace(float[] v)
    {
        double sum = 0;
        for (var i = 0; i < v.Length; i++)
        {
            sum += (double)v[i] * v[i];
        }

        var norm = Math.Sqrt(sum);
        if (norm <= 0)
        {
            return;
        }

        for (var i = 0; i < v.Length; i++)
        {
            v[i] = (float)(v[i] / norm);
        }
    }
}
