/*
 * Declares the ports for the vector pipeline: turning text into embeddings, reranking search hits,
 * and storing and querying vectors per user.
 */
using Sydario.Knowledge.Models;

namespace Sydario.Knowledge.Embedding;

/// <summary>知识块向量化。</summary>
public interface IKnowledgeEmbeddingGenerator
{
    string ModelId { get; }
    /// <summary>
    /// Gives the length of the vectors that EmbedAsync returns.
    /// </summary>
    int Dim { get; }

    Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default);
}

/// <summary>搜索结果精排；默认 Lexical。</summary>
public interface IKnowledgeReranker
{
    string Mode { get; }
    Task<IReadOnlyList<KnowledgeSearchHit>> RerankAsync(
        string query,
        IReadOnlyList<KnowledgeSearchHit> hits,
        CancellationToken cancellationToken = default);
}

/// <summary>向量索引；默认内存实现。</summary>
public interface IKnowledgeVectorStore
{
    string CollectionName { get; }

    Task EnsureAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The optional embeddingModel comes after the cancellation token, so a caller passing it must
    /// either name it or supply the token first.
    /// </summary>
    Task UpsertAsync(
        Guid chunkId,
        string userId,
        Guid documentId,
        float[] embedding,
        CancellationToken cancellationToken = default,
        string? embeddingModel = null);

    Task DeleteByDocumentAsync(Guid documentId, CancellationToken cancellationToken = default);

    Task DeleteByChunkIdsAsync(IEnumerable<Guid> chunkIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches are scoped by userId and capped at topK hits.
    /// </summary>
    Task<IReadOnlyList<KnowledgeVectorHit>> SearchAsync(
        string userId,
        float[] queryEmbedding,
        int topK,
        CancellationToken cancellationToken = default);
}
