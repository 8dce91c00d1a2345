using Sydario.Knowledge.Models;

namespace Sydario.Knowledge.Embedding;

/// <summary>
/// Rerank mode "off": hands the hits back in the order the search gave them.
/// </summary>
public sealed class PassThroughKnowledgeReranker : IKnowledgeReranker
{
    public string Mode => "off";

    public Task<IReadOnlyList<KnowledgeSearchHit>> RerankAsync(
        string query,
        IReadOnlyList<KnowledgeSearchHit> hits,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(hits);
}
