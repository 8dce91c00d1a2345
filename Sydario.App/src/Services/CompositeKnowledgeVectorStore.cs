/*
 * Wraps two vector stores so the secondary receives every write and answers any search the primary
 * cannot. Writes go to the secondary first and must succeed there, while primary failures are only
 * logged. Deletes run the other way round with the same tolerance, and searches prefer a non-empty
 * primary result.
 */
using Sydario.Knowledge.Embedding;
using Microsoft.Extensions.Logging;

namespace Sydario.App.Services;

/// <summary>Milvus 优先检索，空结果或异常时回退内存；写入双写以保证可回退。</summary>
public sealed class CompositeKnowledgeVectorStore : IKnowledgeVectorStore
{
    private readonly IKnowledgeVectorStore _primary;
    private readonly IKnowledgeVectorStore _secondary;
    private readonly ILogger<CompositeKnowledgeVectorStore>? _logger;

    /// <summary>
    /// Reports the primary's name even when searches are being answered by the secondary.
    /// </summary>
    public string CollectionName => _primary.CollectionName;

    public CompositeKnowledgeVectorStore(
        IKnowledgeVectorStore primary,
        IKnowledgeVectorStore secondary,
        ILogger<CompositeKnowledgeVectorStore>? logger = null)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _secondary = secondary ?? throw new ArgumentNullException(nameof(secondary));
        _logger = logger;
    }

    /// <summary>
    /// Primary setup failures are logged and ignored, but a secondary failure propagates to the
    /// caller.
    /// </summary>
    public async Task EnsureAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _primary.EnsureAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Primary (Milvus) EnsureAsync failed");
        }

        await _secondary.EnsureAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task UpsertAsync(
        Guid chunkId,
        string userId,
        Guid documentId,
        float[] embedding,
        CancellationToken cancellationToken = default,
        string? embeddingModel = null)
    {
        // The secondary runs first; if it throws, the primary is never written, so this call
        // cannot leave a chunk in the primary alone.
        await _secondary
            .UpsertAsync(chunkId, userId, documentId, embedding, cancellationToken, embeddingModel)
            .ConfigureAwait(false);
        try
        {
            await _primary
                .UpsertAsync(chunkId, userId, documentId, embedding, cancellationToken, embeddingModel)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Primary (Milvus) UpsertAsync failed for chunk {ChunkId}", chunkId);
        }
    }

    public async Task DeleteByDocumentAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        try
        {
            await _primary.DeleteByDocumentAsync(documentId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Primary (Milvus) DeleteByDocumentAsync failed for {DocumentId}", documentId);
        }

        await _secondary.DeleteByDocumentAsync(documentId, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteByChunkIdsAsync(IEnumerable<Guid> chunkIds, CancellationToken cancellationToken = default)
    {
        // Materialized once so both stores receive the same ids even from a lazy, single-pass
        // sequence; null becomes an empty list.
        var ids = chunkIds?.ToList() ?? new List<Guid>();
        try
        {
            await _primary.DeleteByChunkIdsAsync(ids, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Primary (Milvus) DeleteByChunkIdsAsync failed");
        }

        await _secondary.DeleteByChunkIdsAsync(ids, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<KnowledgeVectorHit>> SearchAsync(
        string userId,
        float[] queryEmbedding,
        int topK,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var hits = await _primary.SearchAsync(userId, queryEmbedding, topK, cancellationToken).ConfigureAwait(false);
            // An empty or null result counts as a miss, like an exception, and the secondary is
            // queried instead. A cancellation thrown by the primary is also caught here, and the
            // secondary call then receives the same token.
            if (hits is { Count: > 0 })
            {
                return hits;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Primary (Milvus) SearchAsync failed; falling back to memory");
        }

        return await _secondary.SearchAsync(userId, queryEmbedding, topK, cancellationToken).ConfigureAwait(false);
    }
}
