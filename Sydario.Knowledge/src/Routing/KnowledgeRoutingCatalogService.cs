using System.Collections.Concurrent;
using Sydario.IntelligentRouting.Capability;
using Sydario.Knowledge.Storage;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Knowledge.Routing;

/// <summary>
/// Per-user short catalog of ready documents for routing, cached until <see cref="Invalidate"/>
/// (which the knowledge base calls after every import, rename, tag change or deletion).
/// </summary>
public sealed class KnowledgeRoutingCatalogService : IKnowledgeRoutingCatalog
{
    /// <summary>How many documents the snapshot lists; the count covers them all.</summary>
    public const int MaxListedDocuments = 40;

    private readonly KnowledgeRepository _repo;
    private readonly IWslContainerdLogger? _logger;
    private readonly ConcurrentDictionary<string, KnowledgeRoutingSnapshot> _cache = new(StringComparer.Ordinal);
    private bool _schemaReady;

    public KnowledgeRoutingCatalogService(KnowledgeRepository repo, IWslContainerdLogger? logger = null)
    {
        _repo = repo;
        _logger = logger;
    }

    public async Task<KnowledgeRoutingSnapshot> GetSnapshotAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId)) return KnowledgeRoutingSnapshot.Empty;
        if (_cache.TryGetValue(userId, out var cached)) return cached;

        // The tables may not exist yet when routing asks before the knowledge base was opened.
        if (!_schemaReady)
        {
            await _repo.EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            _schemaReady = true;
        }
        var ids = await _repo.ListReadyDocumentIdsAsync(userId).ConfigureAwait(false);
        var docs = await _repo.ListReadyForRoutingAsync(userId, MaxListedDocuments).ConfigureAwait(false);
        var snapshot = new KnowledgeRoutingSnapshot
        {
            UserId = userId,
            DocumentCount = ids.Count,
            Documents = docs.Select(d =>
            {
                var terms = KnowledgeRoutingMetadata.TryRead(d.MetadataJson, d.OriginalFilename)
                            ?? KnowledgeTermExtractor.FromFilenameOnly(d.OriginalFilename);
                return new KnowledgeRoutingDocSignal
                {
                    OriginalFilename = d.OriginalFilename,
                    TitleStem = terms.TitleStem,
                    Aliases = terms.Aliases,
                    Keywords = terms.Keywords
                };
            }).ToList()
        };
        _cache[userId] = snapshot;
        _logger?.LogDebug("knowledge catalog user={0} docs={1}", userId, snapshot.DocumentCount);
        return snapshot;
    }

    public void Invalidate(string userId)
    {
        if (!string.IsNullOrEmpty(userId)) _cache.TryRemove(userId, out _);
    }
}
