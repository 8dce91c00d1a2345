using Sydario.Knowledge.Models;

namespace Sydario.Knowledge.Embedding;

/// <summary>
/// Reranks by how many of the query's terms a hit holds (content and filename): new score =
/// 0.4 × score + 0.6 × share of query terms found; equal scores keep the lower chunk index first.
/// </summary>
public sealed class LexicalKnowledgeReranker : IKnowledgeReranker
{
    public string Mode => "lexical";

    public Task<IReadOnlyList<KnowledgeSearchHit>> RerankAsync(string query, IReadOnlyList<KnowledgeSearchHit> hits, CancellationToken cancellationToken = default)
    {
        var queryTerms = DocumentSimilarity.Terms(query).ToHashSet(StringComparer.Ordinal);
        if (queryTerms.Count > 0)
        {
            foreach (var hit in hits)
            {
                var hitTerms = DocumentSimilarity.Terms(hit.OriginalFilename + "\n" + hit.Content).ToHashSet(StringComparer.Ordinal);
                var share = (double)queryTerms.Count(hitTerms.Contains) / queryTerms.Count;
                hit.Score = hit.Score * 0.4 + share * 0.6;
            }
        }
        IReadOnlyList<KnowledgeSearchHit> ranked = hits.OrderByDescending(h => h.Score).ThenBy(h => h.ChunkIndex).ToList();
        return Task.FromResult(ranked);
    }
}
