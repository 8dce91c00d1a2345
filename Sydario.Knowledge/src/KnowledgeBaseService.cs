/*
 * Manages each user's document knowledge base: imports files into chunked, searchable records,
 * keeps them consistent with their stored copies on disk, and answers keyword-plus-vector
 * searches. Import runs a fixed pipeline of validation, fingerprinting, duplicate check, text
 * extraction, optional visual enrichment, similarity conflict handling, blob storage, a document
 * row, and chunk rows. Embedding and term enrichment are handed to background queues, so a
 * document is keyword-searchable as soon as the import returns. Every public operation first calls
 * EnsureReadyAsync. Every change that affects routing invalidates the user's routing catalog so it
 * reloads the changed names, aliases, tags or searchability.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Sydario.IntelligentRouting.Capability;
using Sydario.Knowledge.Embedding;
using Sydario.Knowledge.Models;
using Sydario.Knowledge.Parsing;
using Sydario.Knowledge.Routing;
using Sydario.Knowledge.Storage;
using Microsoft.Extensions.Logging;

namespace Sydario.Knowledge;

/// <summary>
/// Only the repository, blob store and extractors are required. Every other collaborator may be
/// null, and each call site then skips that feature rather than failing, so search, import and
/// maintenance degrade to keyword-only behaviour when the embedder or vector store is absent.
/// </summary>
public sealed class KnowledgeBaseService : IKnowledgeBaseService
{
    /// <summary>
    /// Upper bound on an imported file's size: 32 × 1024 × 1024 = 33,554,432 bytes. ImportAsync
    /// rejects anything larger before hashing it.
    /// </summary>
    public const long MaxFileBytes = 32L * 1024 * 1024;

    /// <summary>与已有文档冲突检查的向量余弦阈值；关键词分支用 0.5。</summary>
    public const double VectorConflictThreshold = 0.85;

    private readonly KnowledgeRepository _repo;
    private readonly KnowledgeBlobStore _blobs;
    /// <summary>
    /// Materialised once in the constructor. ImportAsync picks the first extractor whose CanHandle
    /// accepts the extension, so list order decides which extractor wins when two claim the same
    /// type.
    /// </summary>
    private readonly IReadOnlyList<IDocumentTextExtractor> _extractors;
    private readonly IKnowledgeRoutingCatalog? _routingCatalog;
    private readonly IKnowledgePdfTextProvider? _pdfProvider;
    private readonly IKnowledgeEmbeddingGenerator? _embedder;
    private readonly IKnowledgeVectorStore? _vectors;
    private readonly KnowledgeEmbeddingQueue? _embedQueue;
    private readonly IKnowledgeConflictAdvisor? _conflictAdvisor;
    private readonly ILogger<KnowledgeBaseService>? _logger;
    private readonly KnowledgeTermEnrichmentQueue? _termQueue;
    private readonly IKnowledgeReranker? _reranker;
    private readonly IKnowledgeVisualEnricher? _visual;
    /// <summary>
    /// Set only after schema creation succeeds. If EnsureSchemaAsync throws, the flag stays false
    /// and the next call retries the whole setup.
    /// </summary>
    private bool _schemaReady;

    public KnowledgeBaseService(
        KnowledgeRepository repo,
        KnowledgeBlobStore blobs,
        IEnumerable<IDocumentTextExtractor> extractors,
        IKnowledgeRoutingCatalog? routingCatalog = null,
        IKnowledgePdfTextProvider? pdfProvider = null,
        IKnowledgeEmbeddingGenerator? embedder = null,
        IKnowledgeVectorStore? vectors = null,
        KnowledgeEmbeddingQueue? embedQueue = null,
        IKnowledgeConflictAdvisor? conflictAdvisor = null,
        ILogger<KnowledgeBaseService>? logger = null,
        KnowledgeTermEnrichmentQueue? termQueue = null,
        IKnowledgeReranker? reranker = null,
        IKnowledgeVisualEnricher? visual = null)
    {
        _repo = repo;
        _blobs = blobs;
        _extractors = extractors.ToList();
        _routingCatalog = routingCatalog;
        _pdfProvider = pdfProvider;
        _embedder = embedder;
        _vectors = vectors;
        _embedQueue = embedQueue;
        _conflictAdvisor = conflictAdvisor;
        _logger = logger;
        _termQueue = termQueue;
        _reranker = reranker;
        _visual = visual;

        // Registers the code-page encoding provider so that legacy code-page encodings can be
        // resolved through Encoding.GetEncoding anywhere in the process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// PDF appears among the supported types only when a PDF text provider was supplied, which
    /// keeps this list consistent with the PDF check in ImportAsync.
    /// </summary>
    public IReadOnlyList<string> SupportedExtensions =>
        KnowledgeDocumentFileTypes.GetSupportedExtensions(_pdfProvider is not null);

    /// <summary>
    /// One-time setup that every public method calls first. Schema creation must succeed. Sealing
    /// legacy plain blobs and preparing the vector store are best-effort and only log a warning on
    /// failure, so the service still becomes ready without them.
    /// </summary>
    public async Task EnsureReadyAsync(CancellationToken cancellationToken = default)
    {
        if (_schemaReady) return;
        await _repo.EnsureSchemaAsync(cancellationToken);
        try
        {
            var sealedCount = _blobs.SealExistingPlainFiles();
            if (sealedCount > 0) _logger?.LogInformation("KB sealed {Count} legacy plain blobs", sealedCount);
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "KB SealExistingPlainFiles failed"); }
        if (_vectors is not null)
        {
            try { await _vectors.EnsureAsync(cancellationToken); }
            catch (Exception ex) { _logger?.LogWarning(ex, "KB vector EnsureAsync failed"); }
        }
        _schemaReady = true;
    }

    public async Task<KnowledgePagedResult> QueryAsync(KnowledgeListQuery query, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // The per-item checks below mutate the repository and the returned page items in place, so
        // the caller sees the corrected status in this same result.
        var result = await _repo.QueryAsync(query);
        // 完整性快速检查（仅检查磁盘存在性）
        foreach (var item in result.Items)
        {
            // Only "ready" items are checked, because other statuses are either terminal or still
            // processing. The check looks only for a missing file, not a hash mismatch; the full
            // fingerprint check is done by GetAsync through EnsureIntegrityAsync.
            if (item.Status != "ready") continue;
            var full = await _repo.GetByIdAsync(item.Id);
            if (full is null) continue;
            if (string.IsNullOrWhiteSpace(full.StoredPath) || !File.Exists(full.StoredPath))
            {
                // A missing stored copy demotes the document to "tampered", excludes it from
                // training, and removes its chunks and vectors so neither keyword nor vector
                // search can return text whose source is gone.
                full.Status = "tampered";
                full.TrainingEligible = false;
                full.ErrorMessage = "原文副本缺失（可能被删除或篡改）";
                await _repo.UpdateDocumentAsync(full);
                await _repo.DeleteChunksForDocumentAsync(full.Id);
                if (_vectors is not null) await _vectors.DeleteByDocumentAsync(full.Id, cancellationToken);
                // The page item is patched to match the repository, so the caller sees "tampered"
                // without running the query again.
                item.Status = "tampered";
                item.ErrorMessage = full.ErrorMessage;
            }
        }
        return result;
    }

    public async Task<KnowledgeDocument?> GetAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var doc = await _repo.GetByIdAsync(documentId);
        if (doc is not null) await EnsureIntegrityAsync(doc);
        return doc;
    }

    /// <summary>
    /// Stricter than the QueryAsync check: it also re-hashes the stored file and compares it with
    /// the recorded SHA-256. Any mismatch triggers the same demotion and cleanup as a missing file.
    /// </summary>
    private async Task EnsureIntegrityAsync(KnowledgeDocument doc)
    {
        // Terminal statuses are skipped, so an already tampered or failed document is not
        // re-hashed on every read.
        if (doc.Status is "deleted" or "replaced" or "tampered" or "failed") return;
        if (string.IsNullOrWhiteSpace(doc.StoredPath) || !File.Exists(doc.StoredPath) ||
            !KnowledgeBlobStore.VerifySha256(doc.StoredPath, doc.ContentSha256))
        {
            doc.Status = "tampered";
            doc.TrainingEligible = false;
            doc.ErrorMessage = "原文副本缺失或与指纹不一致（可能被篡改）";
            await _repo.UpdateDocumentAsync(doc);
            await _repo.DeleteChunksForDocumentAsync(doc.Id);
            if (_vectors is not null) await _vectors.DeleteByDocumentAsync(doc.Id);
            _logger?.LogWarning("KB document {Id} marked tampered", doc.Id);
        }
    }

    public async Task<bool> DeleteAsync(Guid documentId, string userId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var doc = await _repo.GetByIdAsync(documentId);
        // Ownership uses an ordinal, case-sensitive comparison of user IDs. A document that is
        // absent or foreign returns false, so the caller cannot tell the two apart.
        if (doc is null || !string.Equals(doc.UserId, userId, StringComparison.Ordinal))
            return false;
        // The row is soft-deleted, but the stored blob and its vectors are removed for good, so a
        // deleted document cannot be reopened or found by vector search.
        await _repo.SoftDeleteDocumentAsync(documentId);
        _blobs.DeleteIfExists(doc.StoredPath);
        if (_vectors is not null) await _vectors.DeleteByDocumentAsync(documentId, cancellationToken);
        _routingCatalog?.Invalidate(userId);
        return true;
    }

    public async Task<KnowledgeRenameResult> RenameAsync(Guid documentId, string userId, string newOriginalFilename, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var doc = await _repo.GetByIdAsync(documentId);
        if (doc is null || !string.Equals(doc.UserId, userId, StringComparison.Ordinal))
            return new KnowledgeRenameResult { Success = false, Message = "文档不存在或无权修改。" };
        // "tampered" and "failed" documents may still be renamed; only deleted and replaced ones
        // are refused.
        if (doc.Status is "deleted" or "replaced")
            return new KnowledgeRenameResult { Success = false, Message = "文档已删除或被覆盖，无法修改。" };

        var name = (newOriginalFilename ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
            return new KnowledgeRenameResult { Success = false, Message = "文件名不能为空。" };
        // Separators are checked explicitly on top of the platform's invalid-character list, so a
        // name with '/' or '\' is refused on any OS. The 200-character limit is checked before any
        // extension is appended.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
            return new KnowledgeRenameResult { Success = false, Message = "文件名包含非法字符。" };
        if (name.Length > 200)
            return new KnowledgeRenameResult { Success = false, Message = "文件名过长（最多 200 个字符）。" };

        // Extension rule, traced for a stored ".pdf" document: "report" becomes "report.pdf",
        // "report.PDF" is accepted because both sides are normalised and compared ignoring case,
        // and "report.txt" is refused. Documents with no recorded extension accept any name.
        var ext = NormalizeExt(doc.Extension);
        if (!string.IsNullOrEmpty(ext))
        {
            var newExt = Path.GetExtension(name);
            if (string.IsNullOrEmpty(newExt))
                name += ext;
            else if (!string.Equals(NormalizeExt(newExt), ext, StringComparison.OrdinalIgnoreCase))
                return new KnowledgeRenameResult { Success = false, Message = $"扩展名必须保持为 {ext}。" };
        }

        // An identical name returns success without writing anything or invalidating the routing
        // catalog.
        if (string.Equals(doc.OriginalFilename, name, StringComparison.Ordinal))
            return new KnowledgeRenameResult { Success = true, Message = "文件名未变化。" };

        doc.OriginalFilename = name;
        // The previous routing terms are read before they are overwritten. Aliases put the new
        // filename's terms first, then the old ones, with case-insensitive duplicates removed and
        // the total capped at 16. This way aliases from the old name keep routing to the document.
        var prevTerms = KnowledgeRoutingMetadata.TryRead(doc.MetadataJson, name)
                        ?? KnowledgeTermExtractor.FromFilenameOnly(name);
        var terms = KnowledgeTermExtractor.FromFilenameOnly(name);
        // The title stem always comes from the new name. Keywords are carried over from the
        // previous terms (capped at 24), because renaming does not change the content they were
        // drawn from.
        var merged = new KnowledgeRoutingTerms
        {
            TitleStem = terms.TitleStem,
            Aliases = terms.Aliases.Concat(prevTerms.Aliases).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToList(),
            Keywords = prevTerms.Keywords.Take(24).ToList()
        };
        doc.MetadataJson = KnowledgeRoutingMetadata.MergeIntoMetadataJson(doc.MetadataJson, merged);
        await _repo.UpdateDocumentAsync(doc);
        _routingCatalog?.Invalidate(userId);
        _logger?.LogInformation("KB renamed {Id} -> {Name}", documentId, name);
        return new KnowledgeRenameResult { Success = true, Message = $"已更新文件名为「{name}」。" };
    }

    /// <summary>
    /// Silently does nothing for a missing or foreign document. A null tag list is passed on as an
    /// empty list.
    /// </summary>
    public async Task SetTagsAsync(Guid documentId, string userId, IReadOnlyList<string> tags, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var doc = await _repo.GetByIdAsync(documentId);
        if (doc is null || !string.Equals(doc.UserId, userId, StringComparison.Ordinal))
            return;
        doc.MetadataJson = KnowledgeTags.MergeTags(doc.MetadataJson, tags ?? Array.Empty<string>());
        await _repo.UpdateDocumentAsync(doc);
        _routingCatalog?.Invalidate(userId);
    }

    /// <summary>编辑路由别名（与路由中心联动）。</summary>
    public async Task SetAliasesAsync(Guid documentId, string userId, IReadOnlyList<string> aliases, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var doc = await _repo.GetByIdAsync(documentId);
        if (doc is null || !string.Equals(doc.UserId, userId, StringComparison.Ordinal))
            return;
        // Falls back to terms derived from the current filename when the metadata holds no routing
        // terms, so a title stem is still available for the rule below.
        var existing = KnowledgeRoutingMetadata.TryRead(doc.MetadataJson, doc.OriginalFilename)
                       ?? KnowledgeTermExtractor.FromFilenameOnly(doc.OriginalFilename);
        // Trims each alias, drops blanks and null entries, removes duplicates ignoring case, and
        // keeps at most 16.
        var clean = (aliases ?? Array.Empty<string>())
            .Select(a => (a ?? "").Trim())
            .Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(16)
            .ToList();
        // 保证原始文件名茎词始终在内（路由匹配兜底）
        if (!string.IsNullOrWhiteSpace(existing.TitleStem) &&
            !clean.Any(a => string.Equals(a, existing.TitleStem, StringComparison.OrdinalIgnoreCase)))
            clean = new List<string> { existing.TitleStem }.Concat(clean).Take(16).ToList();
        // Only aliases are replaced. The title stem and up to 24 existing keywords are kept as
        // they were.
        var merged = new KnowledgeRoutingTerms
        {
            TitleStem = existing.TitleStem,
            Aliases = clean,
            Keywords = existing.Keywords.Take(24).ToList()
        };
        doc.MetadataJson = KnowledgeRoutingMetadata.MergeIntoMetadataJson(doc.MetadataJson, merged);
        await _repo.UpdateDocumentAsync(doc);
        _routingCatalog?.Invalidate(userId);
    }

    /// <summary>把原始文件解密到临时目录供打开（不改变原文件名与指纹）。</summary>
    public async Task<string?> OpenDocumentAsync(Guid documentId, string userId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var doc = await _repo.GetByIdAsync(documentId);
        // Returns null for a missing or foreign document, or when its stored file no longer
        // exists, before the blob store is asked to open anything.
        if (doc is null || !string.Equals(doc.UserId, userId, StringComparison.Ordinal))
            return null;
        if (string.IsNullOrWhiteSpace(doc.StoredPath) || !File.Exists(doc.StoredPath))
            return null;
        return await _blobs.OpenSealedToTempAsync(doc.StoredPath, doc.OriginalFilename, cancellationToken);
    }

    /// <summary>仅维护可检索性状态（文档仍存在于管理库）。</summary>
    public async Task MarkNotSearchableAsync(Guid documentId, string userId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var doc = await _repo.GetByIdAsync(documentId);
        if (doc is null || !string.Equals(doc.UserId, userId, StringComparison.Ordinal))
            return;
        // The document stays in the library and its blob is kept. Only the searchable flag changes
        // and the vectors are removed, so vector search stops returning it at once.
        await _repo.MarkNotSearchableAsync(documentId);
        if (_vectors is not null) await _vectors.DeleteByDocumentAsync(documentId, cancellationToken);
        _routingCatalog?.Invalidate(userId);
    }

    /// <summary>
    /// Same sealing pass that EnsureReadyAsync runs on first use, exposed so it can be run again on
    /// demand. It returns how many files were sealed.
    /// </summary>
    public async Task<int> SealAllBlobsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return _blobs.SealExistingPlainFiles();
    }

    public async Task ReembedDocumentAsync(string userId, Guid documentId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var doc = await _repo.GetByIdAsync(documentId);
        if (doc is null || !string.Equals(doc.UserId, userId, StringComparison.Ordinal))
            return;
        // Old vectors are deleted before the document is queued again. If no embedding queue is
        // configured, the document is left with no vectors until something re-embeds it.
        if (_vectors is not null) await _vectors.DeleteByDocumentAsync(documentId, cancellationToken);
        _embedQueue?.EnqueueDocument(documentId);
    }

    public async Task ReembedAllAsync(string userId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // Only the user's documents that the repository reports as ready are re-embedded. Each
        // one's vectors are cleared and then it is queued, one document at a time.
        var ids = await _repo.ListReadyDocumentIdsAsync(userId);
        foreach (var id in ids)
        {
            if (_vectors is not null) await _vectors.DeleteByDocumentAsync(id, cancellationToken);
            _embedQueue?.EnqueueDocument(id);
        }
    }

    public async Task MigrateLegacyLocalUserAsync(string realUserId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        await _repo.MigrateLegacyLocalUserAsync(realUserId);
    }

    public async Task<IReadOnlyList<KnowledgeSearchHit>> SearchAsync(KnowledgeSearchQuery query, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // Before searching for a real user, the repository migrates any records still held under
        // the placeholder "local" user, so those documents show up under the real ID.
        if (!string.IsNullOrWhiteSpace(query.UserId) && !string.Equals(query.UserId, "local", StringComparison.Ordinal))
            await _repo.MigrateLegacyLocalUserAsync(query.UserId);

        // Examples: MaxCount 0 or below becomes 8, 50 is clamped to 20, and 3 stays 3.
        var max = Math.Clamp(query.MaxCount <= 0 ? 8 : query.MaxCount, 1, 20);
        // 关键词兜底（与向量结果合并，保证不漏掉字面匹配）
        var keyword = await _repo.SearchAsync(query);
        var fused = new Dictionary<Guid, KnowledgeSearchHit>();
        // Keyword hits are loaded first and keyed by chunk ID. A hit without a chunk ID gets a key
        // derived from its document and chunk index and stores it on the hit, so it can sit in the
        // same dictionary as the vector hits.
        foreach (var hit in keyword)
        {
            var key = hit.ChunkId != Guid.Empty ? hit.ChunkId : Guid.NewGuid();
            if (hit.ChunkId == Guid.Empty)
            {
                // 没有稳定 ID 时用复合键
                key = DeterministicChunkKey(hit.DocumentId, hit.ChunkIndex);
            }
            hit.ChunkId = hit.ChunkId == Guid.Empty ? key : hit.ChunkId;
            fused[hit.ChunkId] = hit;
        }

        // Vector search runs only when an embedder, a vector store and non-blank query text are
        // all present. Any exception inside it, including a duplicate chunk ID rejected by
        // ToDictionary, is logged and the keyword results are kept.
        if (_embedder is not null && _vectors is not null && !string.IsNullOrWhiteSpace(query.Query))
        {
            try
            {
                var qvec = await _embedder.EmbedAsync(query.Query, cancellationToken);
                if (qvec is not null && qvec.Length > 0)
                {
                    // Twice the final count is requested, which leaves room for hits dropped by
                    // the filters below.
                    var vHits = await _vectors.SearchAsync(query.UserId, qvec, max * 2, cancellationToken);
                    if (vHits.Count > 0)
                    {
                        var chunks = await _repo.GetChunksByIdsAsync(vHits.Select(v => v.ChunkId));
                        var byId = chunks.ToDictionary(c => c.Id);
                        foreach (var vh in vHits)
                        {
                            // Vector hits go through the same filters as the query: a chunk that
                            // no longer exists, a different document or a document outside the
                            // requested set, a document that is not ready or is superseded, and,
                            // when tags are given, a document sharing none of them (compared
                            // ignoring case).
                            if (!byId.TryGetValue(vh.ChunkId, out var chunk)) continue;
                            if (query.DocumentId is { } did && chunk.DocumentId != did) continue;
                            if (query.DocumentIds is { Count: > 0 } &&
                                !query.DocumentIds.Contains(chunk.DocumentId)) continue;
                            var doc = await _repo.GetByIdAsync(chunk.DocumentId);
                            if (doc is null || doc.Status != "ready" || doc.Superseded) continue;
                            if (query.Tags is { Count: > 0 })
                            {
                                var tags = KnowledgeTags.ReadTags(doc.MetadataJson);
                                if (!query.Tags.Any(t => tags.Any(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase))))
                                    continue;
                            }
                            // Vector similarity is mapped into the range 0.5 to 1.0 (a cosine of
                            // 0.8 gives 0.9). A chunk found by both searches keeps the higher
                            // score: a keyword 0.7 becomes 0.9, while a keyword 0.95 stays 0.95.
                            if (fused.TryGetValue(vh.ChunkId, out var existing))
                            {
                                // 关键词命中优先（保证字面相关度），仅当新向量更高时加权
                                existing.Score = Math.Max(existing.Score, 0.5 + vh.Score * 0.5);
                            }
                            else
                            {
                                // A vector-only hit is built from the chunk and document rows,
                                // since no keyword row exists for it.
                                fused[vh.ChunkId] = new KnowledgeSearchHit
                                {
                                    DocumentId = chunk.DocumentId,
                                    ChunkId = chunk.Id,
                                    OriginalFilename = doc.OriginalFilename,
                                    Extension = doc.Extension,
                                    ChunkIndex = chunk.ChunkIndex,
                                    Content = chunk.Content,
                                    Score = 0.5 + vh.Score * 0.5,
                                    LocatorJson = chunk.LocatorJson,
                                    Page = KnowledgeRepository.TryReadPage(chunk.LocatorJson),
                                    Tags = KnowledgeTags.ReadTags(doc.MetadataJson)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "KB vector search failed; falling back to keyword");
            }
        }

        // 去重粗排 → 可选重排 → 取前 K
        var queryTextForRerank = (query.Query ?? "").Trim();
        // Candidates are sorted by score, with ties broken by earlier chunk index, and cut to
        // max(2 × max, 8) before reranking. For max 3 that is 8 candidates; for max 10 it is 20.
        var candidates = fused.Values
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.ChunkIndex)
            .Take(Math.Max(max * 2, 8))
            .ToList();
        IReadOnlyList<KnowledgeSearchHit> ranked = candidates;
        if (_reranker is not null && candidates.Count > 0)
        {
            // The reranker gets the trimmed query text. If it throws, the score order is used
            // instead.
            try { ranked = await _reranker.RerankAsync(queryTextForRerank, candidates, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) { _logger?.LogDebug(ex, "KB rerank failed; using score order"); ranked = candidates; }
        }
        // Whatever order the reranker returns, only the first max hits are returned.
        return ranked.Take(max).ToList();
    }

    /// <summary>
    /// Takes the document GUID's bytes and overwrites the first four with the chunk index's bytes.
    /// The same document and index always produce the same key within the process, and different
    /// indexes of one document get different keys.
    /// </summary>
    private static Guid DeterministicChunkKey(Guid documentId, int chunkIndex)
    {
        var bytes = documentId.ToByteArray();
        BitConverter.GetBytes(chunkIndex).CopyTo(bytes, 0);
        return new Guid(bytes);
    }

    /// <summary>
    /// Examples: "PDF" gives ".pdf", ".Docx" gives ".docx", and null or whitespace gives "".
    /// </summary>
    private static string NormalizeExt(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return "";
        return extension.StartsWith('.') ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant();
    }

    public async Task<KnowledgeImportResult> ImportAsync(KnowledgeImportRequest request)
    {
        var ct = request.CancellationToken;
        // The stopwatch covers the whole import, and its elapsed time is logged on both success
        // and unexpected failure.
        await EnsureReadyAsync(ct).ConfigureAwait(false);
        var totalSw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Cheap checks run before any hashing or parsing, in this order: file exists, PDF
            // provider available, legacy Office format, supported extension, then size. The first
            // one that fails is the message returned.
            if (string.IsNullOrWhiteSpace(request.SourcePath) || !File.Exists(request.SourcePath))
                return Fail("文件不存在");

            var originalFilename = Path.GetFileName(request.SourcePath);
            var ext = Path.GetExtension(request.SourcePath).ToLowerInvariant();

            if (ext == ".pdf" && _pdfProvider is null)
                return Fail("文档识别组件未就绪");

            if (ext is ".doc" or ".xls")
                return Fail($"暂不支持旧版 Office 格式（{ext}），请另存为 .docx / .xlsx 后重试。");

            if (!SupportedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return Fail($"不支持的文件类型：{ext}");

            var info = new FileInfo(request.SourcePath);
            // An empty file and one over MaxFileBytes are both refused before hashing.
            if (info.Length <= 0) return Fail("文件为空");
            if (info.Length > MaxFileBytes) return Fail($"文件超过大小限制（{MaxFileBytes / 1024 / 1024} MB）");

            request.Progress?.Report("指纹：正在计算文件指纹…");
            var (sha, byteSize) = await KnowledgeBlobStore.HashFileAsync(request.SourcePath, ct).ConfigureAwait(false);

            // A file whose SHA-256 matches an active document of the same user is not imported
            // again. The result reports Success false with SkippedDuplicate set and the existing
            // document's ID.
            var duplicate = await _repo.FindActiveByShaDocumentAsync(request.UserId, sha).ConfigureAwait(false);
            if (duplicate is not null)
            {
                return new KnowledgeImportResult
                {
                    Success = false,
                    SkippedDuplicate = true,
                    DocumentId = duplicate.Id,
                    Message = $"该文件内容已导入过（{duplicate.OriginalFilename}），已跳过重复导入。"
                };
            }

            request.Progress?.Report("识别：正在解析文档…");

            IReadOnlyList<string> warnings = Array.Empty<string>();
            IReadOnlyList<KnowledgePdfPageText>? pagesSnapshot = null;
            string fullText;

            if (ext == ".pdf")
            {
                // Request values override these defaults (OCR on, structure off, at most 50 pages)
                // before Normalize is applied.
                var opts = KnowledgePdfExtractOptions.Normalize(new KnowledgePdfExtractOptions
                {
                    AllowOcr = request.PdfAllowOcr ?? true,
                    EnableStructure = request.PdfEnableStructure ?? false,
                    MaxPages = request.PdfMaxPages ?? 50
                });
                // Wraps the caller's progress so every PDF message carries the recognition-stage
                // prefix, without adding it twice to messages that already have it.
                var progress = request.Progress is null
                    ? null
                    : new Progress<string>(m => request.Progress!.Report(
                        m.StartsWith("识别：", StringComparison.Ordinal) ? m : $"识别：{m}"));

                KnowledgePdfExtractResult pdfResult;
                try
                {
                    pdfResult = await _pdfProvider!.ExtractAsync(
                        request.SourcePath, opts, request.CancellationToken, progress).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any exception from the PDF provider, cancellation included, becomes an
                    // ordinary failure result here instead of reaching the outer cancellation
                    // handler.
                    return Fail($"文档识别组件未就绪：{ex.Message}");
                }
                if (!pdfResult.Success)
                    return Fail(string.IsNullOrWhiteSpace(pdfResult.Error) ? "PDF 文本提取失败" : pdfResult.Error);

                fullText = pdfResult.FullText;
                // Per-page text is kept only when pages came back. It later decides between
                // page-aware and plain chunking, and lets an import go ahead even when the full
                // text is blank.
                if (pdfResult.Pages is { Count: > 0 })
                    pagesSnapshot = pdfResult.Pages;
            }
            else
            {
                var extractor = _extractors.FirstOrDefault(e => e.CanHandle(ext));
                if (extractor is null)
                    return Fail($"未找到 {ext} 的解析器");

                DocumentExtractLimits? limits = null;
                // Row, column and sheet limits apply only to Excel workbooks. Every other
                // extractor gets null limits.
                if (ext is ".xlsx" or ".xlsm")
                {
                    limits = new DocumentExtractLimits
                    {
                        MaxRows = request.ExcelMaxRows,
                        MaxColumns = request.ExcelMaxColumns,
                        SheetLimit = request.ExcelSheetLimit
                    };
                }

                var extract = await extractor.ExtractAsync(request.SourcePath, limits, request.CancellationToken)
                    .ConfigureAwait(false);
                if (!extract.Success)
                    return Fail(extract.Error ?? "解析失败");

                fullText = extract.FullText;
                // Warnings are both reported as progress and kept for the document's metadata.
                warnings = extract.Warnings ?? Array.Empty<string>();
                foreach (var w in warnings)
                    request.Progress?.Report($"识别：{w}");
            }

            // 图片 OCR / 幻灯片画面理解（结果合入正文）
            if (_visual is not null && _visual.CanHandle(request.SourcePath))
            {
                request.Progress?.Report("识别：正在补充 OCR 与画面理解…");
                try
                {
                    // A successful enrichment with text replaces the extracted text entirely. An
                    // enrichment result with text, even an unsuccessful one, is used only when
                    // extraction produced nothing. Any exception is logged and the extracted text
                    // is kept.
                    var enrich = await _visual.EnrichAsync(request.SourcePath, fullText, request.CancellationToken, request.Progress)
                        .ConfigureAwait(false);
                    if (enrich.Success && !string.IsNullOrWhiteSpace(enrich.CombinedText))
                        fullText = enrich.CombinedText;
                    else if (string.IsNullOrWhiteSpace(fullText) && !string.IsNullOrWhiteSpace(enrich.CombinedText))
                        fullText = enrich.CombinedText;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "知识库视觉增强失败，沿用已提取正文: {File}", originalFilename);
                }
            }

            // The import fails only when both the full text and every page are blank. Page text
            // alone is enough to go on.
            if (string.IsNullOrWhiteSpace(fullText) &&
                (pagesSnapshot is null || pagesSnapshot.All(p => string.IsNullOrWhiteSpace(p.Text))))
            {
                return Fail("未能从文档中提取到文本内容");
            }

            request.Progress?.Report("冲突：正在检查与已有文档的相似度…");
            KnowledgeImportConflict? conflict = null;
            // Only up to 100 of the user's ready documents are compared. Each comparison reads a
            // sample of up to 100,000 characters of the peer's stored text.
            var ready = await _repo.ListReadyForSimilarityAsync(request.UserId, 100).ConfigureAwait(false);
            // CPU 密集的去重打分放到线程池，避免阻塞调用线程
            conflict = await Task.Run(async () =>
            {
                KnowledgeImportConflict? best = null;
                foreach (var peer in ready)
                {
                    ct.ThrowIfCancellationRequested();
                    var peerText = await _repo.GetDocumentTextSampleAsync(peer.Id, 100_000).ConfigureAwait(false);
                    var score = DocumentSimilarity.Compute(fullText, peerText);
                    // 关键词得分 >0.5 已视为相关，此时跳过向量补充
                    if (_embedder is not null && score <= 0.5)
                    {
                        try
                        {
                            var vFile = await _embedder.EmbedAsync(SampleForEmbed(fullText), ct).ConfigureAwait(false);
                            var vPeer = await _embedder.EmbedAsync(SampleForEmbed(peerText), ct).ConfigureAwait(false);
                            if (vFile is not null && vPeer is not null && vFile.Length == vPeer.Length)
                            {
                                var cos = InMemoryKnowledgeVectorStore.Cosine(vFile, vPeer);
                                if (cos > VectorConflictThreshold)
                                    score = Math.Max(score, cos);
                            }
                        }
                        catch { /* 向量冲突检查失败时退回关键词阈值 */ }
                    }
                    // Only scores above 0.5 count as a conflict, and the highest-scoring peer
                    // wins.
                    if (score > 0.5 && (best is null || score > best.SimilarityScore))
                    {
                        best = new KnowledgeImportConflict
                        {
                            ExistingDocumentId = peer.Id,
                            ExistingOriginalFilename = peer.OriginalFilename,
                            SimilarityScore = score
                        };
                    }
                }
                return best;
            }, ct).ConfigureAwait(false);
            Guid? replacesId = null;
            Guid? versionGroupId = null;
            if (conflict is not null)
            {
                // 可选的冲突处理建议；失败时忽略
                if (_conflictAdvisor is not null)
                {
                    try
                    {
                        var advReq = new KnowledgeConflictAdviceRequest
                        {
                            NewFilename = originalFilename,
                            ExistingFilename = conflict.ExistingOriginalFilename,
                            SimilarityScore = conflict.SimilarityScore,
                            NewTextSample = SampleForEmbed(fullText)
                        };
                        // 已有文档样本从已入库的分块拼，避免重复解析
                        advReq.ExistingTextSample = await _repo.GetDocumentTextSampleAsync(conflict.ExistingDocumentId, 4000).ConfigureAwait(false);
                        advReq.PreferKeepBothHint = request.PreferKeepBoth;
                        var advice = await _conflictAdvisor.AdviseAsync(advReq, ct).ConfigureAwait(false);
                        if (advice is not null)
                        {
                            conflict.AdviceRecommend = advice.Recommend;
                            conflict.AdviceReason = advice.Reason;
                        }
                    }
                    catch (Exception ex) { _logger?.LogDebug(ex, "KB conflict advisor failed"); }
                }

                // With no conflict callback the import cannot ask the user, so it fails with the
                // peer's name and the score shown as a whole percentage.
                if (request.OnConflictAsync is null)
                {
                    return Fail($"与已有文档「{conflict.ExistingOriginalFilename}」相似度约 {conflict.SimilarityScore:P0}，需要用户确认。");
                }

                var decision = await request.OnConflictAsync(conflict).ConfigureAwait(false);
                if (decision == KnowledgeImportDecision.Cancel)
                {
                    return new KnowledgeImportResult
                    {
                        Success = false,
                        Cancelled = true,
                        Message = "已取消导入（与已有文档内容高度相似）。"
                    };
                }

                // Overwrite marks the old document replaced, removes its vectors and its blob, and
                // has the new document take over the old version group, or start a new one if the
                // old had none. All of this happens before the new blob and row are written.
                if (decision == KnowledgeImportDecision.Overwrite)
                {
                    request.Progress?.Report("冲突：正在覆盖旧文档…");
                    var previous = await _repo.GetByIdAsync(conflict.ExistingDocumentId).ConfigureAwait(false);
                    await _repo.MarkReplacedAsync(conflict.ExistingDocumentId).ConfigureAwait(false);
                    if (_vectors is not null)
                        await _vectors.DeleteByDocumentAsync(conflict.ExistingDocumentId, ct).ConfigureAwait(false);
                    if (previous is not null)
                        _blobs.DeleteIfExists(previous.StoredPath);
                    replacesId = conflict.ExistingDocumentId;
                    var oldGroup = previous?.VersionGroupId;
                    versionGroupId = oldGroup ?? Guid.NewGuid();
                }
                else if (decision == KnowledgeImportDecision.KeepBoth)
                {
                    request.Progress?.Report("冲突：保留两者（版本并存）…");
                    var peer = await _repo.GetByIdAsync(conflict.ExistingDocumentId).ConfigureAwait(false);
                    if (peer is not null)
                    {
                        if (peer.VersionGroupId is null)
                        {
                            peer.VersionGroupId = Guid.NewGuid();
                            await _repo.UpdateDocumentAsync(peer).ConfigureAwait(false);
                        }
                        versionGroupId = peer.VersionGroupId;
                    }
                    else
                    {
                        // The peer row could not be loaded, so the new document starts a version
                        // group of its own.
                        versionGroupId = Guid.NewGuid();
                    }
                }
            }

            var docId = Guid.NewGuid();

            request.Progress?.Report("blob：正在保存原文…");
            // The blob is stored under the new document ID before any row exists, so the stored
            // path and filename can be written into the row.
            var (storedPath, storedFilename) = await _blobs.StoreAsync(docId, request.SourcePath, ext, ct).ConfigureAwait(false);
            var now = DateTime.UtcNow;

            // Routing terms are drawn from the filename and full text on the thread pool. They are
            // merged into the metadata and also counted in the completion log.
            var terms = await Task.Run(() => KnowledgeTermExtractor.Extract(originalFilename, fullText), ct).ConfigureAwait(false);
            // The pipeline marker records that embedding is still pending, because vectors are
            // produced later by the background queue.
            var metaObj = new
            {
                warnings = warnings,
                originalPath = request.SourcePath,
                importedAt = now,
                metadataVersion = 2,
                pdfStructure = ext == ".pdf",
                pipeline = "embed_pending"
            };
            var metadataJson = JsonSerializer.Serialize(metaObj);

            // The row starts as "processing" with zero chunks. Conflict details are recorded even
            // when the decision was neither overwrite nor keep-both.
            var doc = new KnowledgeDocument
            {
                Id = docId,
                UserId = request.UserId,
                OriginalFilename = originalFilename,
                StoredFilename = storedFilename,
                StoredPath = storedPath,
                ContentSha256 = sha,
                ByteSize = byteSize,
                Extension = ext,
                ContentType = GuessContentType(ext),
                Status = "processing",
                TrainingEligible = true,
                ReplacesDocumentId = replacesId,
                SimilarityScore = conflict?.SimilarityScore,
                ConflictPeerDocumentId = conflict?.ExistingDocumentId,
                VersionGroupId = versionGroupId,
                Superseded = false,
                ChunkCount = 0,
                MetadataJson = KnowledgeRoutingMetadata.MergeIntoMetadataJson(metadataJson, terms)
            };

            doc.CreatedAt = now;
            doc.UpdatedAt = now;
            await _repo.InsertDocumentAsync(doc).ConfigureAwait(false);

            request.Progress?.Report("分块：正在分块写入…");
            var pagesForChunk = pagesSnapshot;
            var textForChunk = fullText;
            var userIdForChunk = request.UserId;
            // 分块（大文件/多页可能耗时较长），放后台线程避免阻塞请求线程
            var chunks = await Task.Run(() => ext == ".pdf" && pagesForChunk is not null && pagesForChunk.Count > 0
                ? PdfPageChunker.Chunk(docId, userIdForChunk, pagesForChunk, maxChars: 1200, overlap: 150)
                : TextChunker.Chunk(docId, userIdForChunk, textForChunk, maxChars: 1200, overlap: 150), ct).ConfigureAwait(false);
            // When chunking yields nothing, the row is marked "failed" and kept, along with its
            // stored blob, and the import returns a failure.
            if (chunks.Count == 0)
            {
                doc.Status = "failed";
                doc.ErrorMessage = "分块结果为空";
                await _repo.UpdateDocumentAsync(doc).ConfigureAwait(false);
                return Fail("分块结果为空");
            }

            await _repo.InsertChunksAsync(chunks).ConfigureAwait(false);

            // "ready" is set only after the chunks are inserted, so keyword search never sees a
            // ready document without chunks.
            doc.Status = "ready";
            doc.ChunkCount = chunks.Count;
            doc.LastIndexedAt = DateTime.UtcNow;
            doc.ErrorMessage = null;
            await _repo.UpdateDocumentAsync(doc).ConfigureAwait(false);

            // 异步向量化：导入立即返回 ready（关键词可检索），后台补向量后即升级为语义检索。
            _embedQueue?.EnqueueDocument(docId);
            // 异步补全路由词典（可选）：关键词检索不受影响。
            _termQueue?.EnqueueDocument(docId);

            request.Progress?.Report("完成：导入完成");

            _routingCatalog?.Invalidate(request.UserId);

            // The process working set is logged in bytes, next to the chunk and term counts.
            var wsMb = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
            _logger?.LogInformation("KB imported {Id} chunks={Chunks} file={File} duration_ms={Ms} WorkingSet={Ws} aliases={Aliases} keywords={Keywords}",
                docId, chunks.Count, originalFilename, totalSw.ElapsedMilliseconds, wsMb, terms.Aliases.Count, terms.Keywords.Count);

            return new KnowledgeImportResult
            {
                Success = true,
                DocumentId = docId,
                Message = $"已导入「{originalFilename}」（{chunks.Count} 个分块）"
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation raised at any stage outside the PDF provider call ends here and is
            // reported as cancelled rather than as a failure.
            return new KnowledgeImportResult
            {
                Success = false,
                Cancelled = true,
                Message = "导入已取消"
            };
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the elapsed time, and its message becomes the
            // failure message.
            _logger?.LogError(ex, "KB import failed duration_ms={Ms}", totalSw.ElapsedMilliseconds);
            return Fail(ex.Message);
        }
    }

    /// <summary>供向量嵌入采样的摘要（控制请求体积与本地模型上下文）。</summary>
    private static string SampleForEmbed(string? text)
    {
        // Null or empty text gives "". Text longer than 4000 characters is cut to its first 4000,
        // so a 10,000-character document sends 4000.
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length <= 4000 ? text : text[..4000];
    }

    /// <summary>
    /// Builds a failure result carrying only a message, with no document ID and neither the
    /// duplicate nor the cancelled flag set.
    /// </summary>
    private static KnowledgeImportResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };

    /// <summary>
    /// Any extension not listed, including plain text types, maps to "text/plain".
    /// </summary>
    private static string GuessContentType(string ext) => ext.ToLowerInvariant() switch
    {
        ".json" => "application/json",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" or ".xlsm" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".csv" => "text/csv",
        ".html" or ".htm" => "text/html",
        ".xml" => "application/xml",
        ".md" => "text/markdown",
        ".pdf" => "application/pdf",
        _ => "text/plain"
    };
}
