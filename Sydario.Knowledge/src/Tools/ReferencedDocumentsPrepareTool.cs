/*
 * Prepares files attached to one chat turn so an answer can be grounded in them, without writing
 * them to a persistent knowledge base. ExecuteAsync resolves a list of file references and runs
 * PrepareOneAsync on each of the first nine. PrepareOneAsync either reuses a same-hash document
 * already held in the session store or extracts text (vision provider, a registered extractor, or
 * a raw read of plain-text formats), chunks it, optionally rewrites it through visual enrichment,
 * and builds a digest with an LLM digester or a heuristic. Each prepared document is upserted into
 * the session store. Its digest becomes a per-file evidence section, and AssembleFairEvidence
 * packs those sections under a shared character budget for the reply message.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Sydario.Knowledge.Attached;
using Sydario.Knowledge.Parsing;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Knowledge.Tools;

/// <summary>
/// 批量准备用户本轮「引用文件」：解析 → 分块 → digest（摘要/目录/与问题最相关 evidence）。
/// 不持久化到 agent_knowledge；仅更新 <see cref="SessionAttachedDocumentStore"/> 并供回答 grounding。
/// </summary>
public sealed class ReferencedDocumentsPrepareTool : ITool
{
    /// <summary>
    /// Tool identifier returned by Name and stamped on every ToolResult, including those built by
    /// Fail.
    /// </summary>
    public const string ToolName = "referenced_documents_prepare";
    /// <summary>
    /// Marker placed in both ErrorMessage and Metadata["soft_result"] when no file could be
    /// prepared; that result still reports Success = true.
    /// </summary>
    public const string SoftAllFailed = "attached_prepare_all_failed";

    /// <summary>
    /// Hard ceiling on the assembled message text; AssembleFairEvidence cuts anything longer and
    /// appends a truncation marker.
    /// </summary>
    private const int MaxEvidenceChars = 12000;
    // Multi-file budget: each file gets at most this many chars of
    // evidence before the fair assembler enforces MaxEvidenceChars across all files.
    private const int PerFileEvidenceSoftCap = 2800;
    /// <summary>
    /// Longest chunk body copied into an evidence section; longer bodies are cut to this length and
    /// get an ellipsis.
    /// </summary>
    private const int EvidenceChunkBodyChars = 480;
    /// <summary>
    /// Extensions routed to the PDF/OCR text provider when one is injected; for the non-PDF
    /// entries, PromoteVisionDigestIntoChunks may also swap weak OCR text for the digest summary.
    /// </summary>
    private static readonly HashSet<string> VisionExtractExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".webp"
    };
    private readonly SessionAttachedDocumentStore _store;
    /// <summary>
    /// Materialised once; PrepareOneAsync picks the first extractor whose CanHandle accepts the
    /// extension, so enumeration order decides ties.
    /// </summary>
    private readonly IReadOnlyList<IDocumentTextExtractor> _extractors;
    private readonly IKnowledgePdfTextProvider? _pdf;
    private readonly IReferencedDocumentDigester? _digester;
    private readonly IReferencedDocumentPromptProfiles _prompts;
    private readonly IWslContainerdLogger _logger;
    private readonly IKnowledgeVisualEnricher? _visual;
    /// <summary>
    /// Allows at most two file preparations at a time across concurrent ExecuteAsync calls on this
    /// instance; within one call, files are awaited one after another.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(2, 2);

    public ReferencedDocumentsPrepareTool(
        SessionAttachedDocumentStore store,
        IEnumerable<IDocumentTextExtractor> extractors,
        IReferencedDocumentPromptProfiles prompts,
        IWslContainerdLogger logger,
        IKnowledgePdfTextProvider? pdf = null,
        IReferencedDocumentDigester? digester = null,
        IKnowledgeVisualEnricher? visual = null)
    {
        _store = store;
        _extractors = extractors.ToList();
        _prompts = prompts;
        _logger = logger;
        _pdf = pdf;
        _digester = digester;
        _visual = visual;
    }

    public string Name => ToolName;
    public string Description =>
        "批量解析用户本轮「引用文件」：提取正文、分块、生成摘要与目录（digest），供后续回答引用。" +
        "当用户消息附带本机文件时必须先调用；禁止臆造未解析文件内容。";

    public string Version => "1.0.0";
    public ToolCategory Category => ToolCategory.Data;
    public int Priority => 1;
    public bool IsAvailable => true;

    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter { Name = "user_id", Type = typeof(string), IsRequired = true },
        new ToolParameter { Name = "session_id", Type = typeof(string), IsRequired = false },
        new ToolParameter { Name = "user_query", Type = typeof(string), IsRequired = false },
        new ToolParameter { Name = "files_json", Type = typeof(string), IsRequired = false, Description = "JSON 数组 [{path,filename,attachment_id}]" },
        new ToolParameter { Name = "prompt_profile", Type = typeof(string), IsRequired = false, DefaultValue = "default" }
    };

    public IntentType[] SupportedIntents => new[] { IntentType.Query, IntentType.Command, IntentType.Dialogue };

    /// <summary>
    /// Returns Success = false only for missing ids, an empty file list or an unexpected error
    /// outside the per-file loop; per-file errors are collected as failures instead.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Explicit parameters win; user and session ids fall back to the input, and the query
            // falls back to the message content, then to an empty string.
            var userId = parameters.GetValueOrDefault("user_id")?.ToString() ?? input.UserId;
            var sessionId = parameters.GetValueOrDefault("session_id")?.ToString() ?? input.SessionId;
            var query = parameters.GetValueOrDefault("user_query")?.ToString() ?? input.Content ?? "";
            var profile = parameters.GetValueOrDefault("prompt_profile")?.ToString() ?? "default";
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(sessionId))
                return Fail(sw, "user_id/session_id 不能为空");

            // An unparseable or empty file list yields zero entries and ends here with a failure.
            var files = ResolveFiles(parameters, input);
            if (files.Count == 0)
                return Fail(sw, "未提供引用文件列表");

            var digests = new List<object>();
            var citations = new List<object>();
            var failures = new List<object>();
            var failureNames = new List<string>();
            var fileSections = new List<string>(Math.Min(files.Count, 9)); // fair evidence sections, assembled in input order
            // Files beyond the ninth are neither prepared nor reported as failures, so the
            // success/attempted counts in the header use this capped number.
            var attempted = Math.Min(files.Count, 9);

            foreach (var file in files.Take(9))
            {
                // Sits outside the per-file try, so a cancellation here skips the per-file catch
                // and is turned into a Fail result by the outer catch.
                cancellationToken.ThrowIfCancellationRequested();
                // The wait is also outside the inner try, so the finally below releases the gate
                // only after it was actually acquired.
                await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var prepared = await PrepareOneAsync(userId, sessionId, file, query, profile, cancellationToken).ConfigureAwait(false);
                    // A null result covers every non-exception rejection: missing path,
                    // unsupported extension, failed extraction, unreadable PDF or zero chunks.
                    if (prepared == null)
                    {
                        failures.Add(new { file = file.FileName, reason = "parse_failed" });
                        if (!string.IsNullOrWhiteSpace(file.FileName)) failureNames.Add(file.FileName);
                        continue;
                    }
                    // The document is stored before its evidence section is built, so a later
                    // upsert with the same DocumentId from the hash-reuse path replaces this
                    // entry.
                    _store.Upsert(prepared);
                    var d = prepared.Digest;
                    digests.Add(new
                    {
                        document_id = prepared.DocumentId.ToString("N"),
                        file_name = prepared.FileName,
                        summary = d.Summary,
                        toc = d.Toc,
                        key_points = d.KeyPoints,
                        query_relevance = d.QueryRelevance,
                        evidence_chunk_ids = d.EvidenceChunkIds.Select(id => id.ToString("N")).ToList(),
                        source_kind = "attached_file"
                    });

                    // Fair, file-sectioned evidence.
                    var section = BuildFileEvidenceSection(prepared, d, citations);
                    // Sections stay in input order because they are appended in loop order and
                    // only for files that succeeded.
                    fileSections.Add(section);
                }
                catch (Exception ex)
                {
                    // Exceptions from a single file, including cancellation raised inside
                    // PrepareOneAsync, are logged and recorded so the remaining files still run.
                    _logger.LogWarning("referenced_documents_prepare 单文件失败: {0} {1}", file.FileName, ex.Message);
                    failures.Add(new { file = file.FileName, reason = ex.Message });
                    if (!string.IsNullOrWhiteSpace(file.FileName)) failureNames.Add(file.FileName);
                }
                finally { _gate.Release(); }
            }

            // Every attempted file failed; the caller gets an empty Data array plus the failure
            // list instead of an error.
            if (digests.Count == 0)
            {
                // 全部失败：以软失败结果返回
                return new ToolResult
                {
                    ToolName = Name, Success = true,
                    Data = Array.Empty<object>(), ErrorMessage = SoftAllFailed,
                    ExecutionTime = sw.Elapsed,
                    Metadata = new Dictionary<string, object>
                    {
                        ["soft_result"] = SoftAllFailed,
                        ["message"] = "所有引用文件均未能解析。",
                        ["failures"] = failures,
                        ["count"] = 0
                    }
                };
            }

            // Single-file evidence is the file's own section.
            // Multi-file: sections concatenated in INPUT order, each under a
            // per-file cap, the whole under MaxEvidenceChars — so one long file can
            // not starve later files out of the envelope, and adjacent chunk
            // indexes from different files are never merged.
            var summaryText = AssembleFairEvidence(
                failures.Count == 0
                    ? $"引用文件准备完成（成功 {digests.Count} / 尝试 {attempted} 个）："
                    : $"引用文件准备完成（成功 {digests.Count} / 尝试 {attempted} 个，失败 {failures.Count} 个）：",
                fileSections, failureNames, MaxEvidenceChars);
            // "message" and "content" carry the same assembled text, while "digests" and
            // "citations" hold the structured form for the caller.
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = digests,
                ExecutionTime = sw.Elapsed,
                Metadata = new Dictionary<string, object>
                {
                    ["message"] = summaryText,
                    ["content"] = summaryText,
                    ["digests"] = digests,
                    ["citations"] = citations,
                    ["failures"] = failures,
                    ["count"] = digests.Count,
                    ["source_kind"] = "attached_file",
                    ["prompt_profile"] = profile
                }
            };
        }
        catch (Exception ex)
        {
            // Reached for cancellation between files and for errors outside the per-file try, such
            // as a failure in the final assembly.
            _logger.LogError("referenced_documents_prepare 失败: {0}", ex.Message);
            return Fail(sw, ex.Message);
        }
    }

    /// <summary>
    /// Returns a fully chunked and digested document, or null when the file cannot yield usable
    /// text; the result is not stored here.
    /// </summary>
    private async Task<SessionAttachedDocument?> PrepareOneAsync(
        string userId, string sessionId, FileRef file, string query, string profile, CancellationToken ct)
    {
        // A path that no longer exists is treated as a parse failure rather than an exception.
        if (string.IsNullOrWhiteSpace(file.Path) || !File.Exists(file.Path)) return null;

        // A hash supplied by the caller skips re-reading the file; otherwise the file is hashed
        // here.
        var hash = file.ContentHash;
        if (string.IsNullOrWhiteSpace(hash))
        {
            try
            {
                await using var fsH = File.OpenRead(file.Path);
                // Lowercase hex SHA-256 of the whole file contents; if reading fails the hash is
                // left empty and the cache lookup below is skipped.
                hash = Convert.ToHexString(SHA256.HashData(fsH)).ToLowerInvariant();
            }
            catch { hash = ""; }
        }

        // If a document with this content hash already exists in this session, reuse its
        // chunks (fresh path metadata); the digest step still runs for the current query's relevance.
        if (!string.IsNullOrWhiteSpace(hash))
        {
            // Reuse needs a cached copy that has chunks; a cached entry with none falls through to
            // full extraction.
            var cached = _store.FindByContentHash(userId, sessionId, hash);
            if (cached != null && cached.Chunks.Count > 0)
            {
                // Keeps the cached DocumentId and chunks but takes the current path and the new
                // name when given, so the upsert overwrites the earlier session entry.
                var reused = new SessionAttachedDocument
                {
                    DocumentId = cached.DocumentId,
                    UserId = userId,
                    SessionId = sessionId,
                    FileName = string.IsNullOrWhiteSpace(file.FileName) ? cached.FileName : file.FileName,
                    SealedPath = file.Path,
                    OriginPath = file.OriginPath ?? cached.OriginPath,
                    Extension = cached.Extension,
                    ContentHash = hash!,
                    Chunks = cached.Chunks
                };
                // The digest is rebuilt even on reuse because query relevance and evidence
                // selection depend on the current question.
                reused.Digest = await BuildDigestAsync(reused, query, profile, ct).ConfigureAwait(false);
                PromoteVisionDigestIntoChunks(reused, reused.Digest);
                return reused;
            }
        }

        // Lowercased so the case-sensitive comparisons below, such as ext == ".pdf" and the
        // plain-text list, match upper-case extensions too.
        var ext = Path.GetExtension(file.Path).ToLowerInvariant();
        var chunks = new List<SessionAttachedChunk>();
        var docId = Guid.NewGuid();

        // When no PDF provider is injected, PDFs and images fall through to the extractor branch
        // instead.
        if (VisionExtractExt.Contains(ext) && _pdf != null)
        {
            // PDF and images both go through the PDF/OCR text provider.
            var pr = await _pdf.ExtractAsync(file.Path, new KnowledgePdfExtractOptions
            {
                AllowOcr = true,
                MaxPages = ext == ".pdf" ? 20 : 1
            }, ct).ConfigureAwait(false);
            // Provider failure or no pages: PDFs are rejected, while an image gets one placeholder
            // chunk on page 1 so the vision steps can still fill it.
            if (!pr.Success || pr.Pages.Count == 0)
            {
                // A corrupt/encrypted PDF must fail, not silently become fake evidence.
                if (ext == ".pdf") return null;
                chunks.Add(new SessionAttachedChunk
                {
                    ChunkId = Guid.NewGuid(), DocumentId = docId, ChunkIndex = 0, Page = 1,
                    Content = "[图片待视觉理解]", LocatorJson = "{\"page\":1,\"source\":\"attached_image_placeholder\"}"
                });
            }
            else
            {
                // Empty per-page text contributes no chunks, but every extracted
                // page keeps its real index as the page number. When no page yields
                // text, the image placeholder is used for images, while a PDF fails.
                chunks = new List<SessionAttachedChunk>();
                // Runs across all pages, so ChunkIndex stays unique and increasing for the whole
                // document while Page keeps each page's own index.
                var idx = 0;
                var pdfSource = ext == ".pdf" ? "attached_pdf" : "attached_image";
                foreach (var p in pr.Pages)
                {
                    if (string.IsNullOrWhiteSpace(p.Text)) continue;
                    foreach (var knowledgeChunk in TextChunker.Chunk(docId, userId, p.Text, 1000, 120))
                    {
                        chunks.Add(new SessionAttachedChunk
                        {
                            ChunkId = knowledgeChunk.Id, DocumentId = docId, ChunkIndex = idx++, Page = p.PageIndex,
                            Content = knowledgeChunk.Content,
                            LocatorJson = $"{{\"page\":{p.PageIndex},\"source\":\"{pdfSource}\"}}"
                        });
                    }
                }
                // Pages existed but all were blank; same rule as above, with a placeholder for
                // images and an empty list for a PDF, which then becomes null below.
                if (chunks.Count == 0 && ext != ".pdf")
                {
                    chunks.Add(new SessionAttachedChunk
                    {
                        ChunkId = Guid.NewGuid(), DocumentId = docId, ChunkIndex = 0, Page = 1,
                        Content = "[图片待视觉理解]", LocatorJson = "{\"page\":1,\"source\":\"attached_image_placeholder\"}"
                    });
                }
            }
        }
        else
        {
            // First match wins; with no extractor, only the listed plain-text extensions are read
            // directly, and anything else is rejected.
            var extractor = _extractors.FirstOrDefault(e => e.CanHandle(ext));
            if (extractor == null)
            {
                if (ext is ".txt" or ".csv" or ".log" or ".xml" or ".htm" or ".md" or ".json" or ".html")
                {
                    // Reads the whole file as text with no size limit before chunking.
                    var content = await File.ReadAllTextAsync(file.Path, ct).ConfigureAwait(false);
                    chunks = TextChunker.Chunk(docId, userId, content, 1200, 150)
                        .Select(c => new SessionAttachedChunk
                        {
                            ChunkId = c.Id, DocumentId = docId, ChunkIndex = c.ChunkIndex,
                            Content = c.Content, LocatorJson = c.LocatorJson ?? "{}"
                        }).ToList();
                }
                else return null;
            }
            else
            {
                var res = await extractor.ExtractAsync(file.Path, ct).ConfigureAwait(false);
                // Extraction that reports failure or returns only whitespace rejects the file
                // rather than producing empty evidence.
                if (!res.Success || string.IsNullOrWhiteSpace(res.FullText)) return null;
                chunks = TextChunker.Chunk(docId, userId, res.FullText, 1200, 150)
                    .Select(c => new SessionAttachedChunk
                    {
                        ChunkId = c.Id, DocumentId = docId, ChunkIndex = c.ChunkIndex,
                        Content = c.Content, LocatorJson = c.LocatorJson ?? "{}"
                    }).ToList();
            }
        }

        // May replace every chunk with enrichment output; on any enrichment problem the chunks
        // pass through unchanged.
        chunks = await ApplyVisualEnrichmentAsync(file.Path, ext, docId, userId, chunks, ct).ConfigureAwait(false);
        // Guards the case where extraction produced text but chunking returned nothing.
        if (chunks.Count == 0) return null;

        var doc = new SessionAttachedDocument
        {
            DocumentId = docId,
            UserId = userId,
            SessionId = sessionId,
            FileName = string.IsNullOrWhiteSpace(file.FileName) ? Path.GetFileName(file.Path) : file.FileName,
            SealedPath = file.Path,
            OriginPath = file.OriginPath ?? file.Path,
            Extension = ext,
            ContentHash = hash ?? "",
            Chunks = chunks
        };
        // 视觉增强需先于 digest，否则模型只看到 OCR 文本
        var digest = await BuildDigestAsync(doc, query, profile, ct).ConfigureAwait(false);
        PromoteVisionDigestIntoChunks(doc, digest);
        doc.Digest = digest;
        return doc;
    }

    /// <summary>
    /// Passes the existing chunk text to the enricher as OCR context and, when it returns text,
    /// rechunks that text as the document's whole new content.
    /// </summary>
    private async Task<List<SessionAttachedChunk>> ApplyVisualEnrichmentAsync(
        string path, string ext, Guid docId, string userId, List<SessionAttachedChunk> chunks, CancellationToken ct)
    {
        if (_visual == null || !_visual.CanHandle(path))
            return chunks;
        // Blank chunks are dropped, and the rest are joined with blank lines, so the enricher sees
        // the OCR text in chunk order.
        var ocr = string.Join("\n\n", chunks.Select(c => c.Content).Where(s => !string.IsNullOrWhiteSpace(s)));
        try
        {
            var er = await _visual.EnrichAsync(path, ocr, ct).ConfigureAwait(false);
            // A failed or empty enrichment keeps the original chunks, page numbers included.
            if (!er.Success || string.IsNullOrWhiteSpace(er.CombinedText)) return chunks;
            var kb = TextChunker.Chunk(docId, userId, er.CombinedText, 1000, 120);
            if (kb.Count == 0) return chunks;
            var source = ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "attached_pdf_ocr_vision" : "attached_ocr_vision";
            // Replacement chunks are indexed 0..n-1 and carry no Page; their locator records only
            // the source, so page citations are lost for enriched files.
            return kb.Select((c, i) => new SessionAttachedChunk
            {
                ChunkId = c.Id, DocumentId = docId, ChunkIndex = i,
                Content = c.Content, LocatorJson = "{\"source\":\"" + source + "\"}"
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("引用文件视觉增强失败，沿用 OCR: {0} {1}", Path.GetFileName(path), ex.Message);
            return chunks;
        }
    }

    /// <summary>
    /// 图像类附件且 OCR 文本不足时：将视觉摘要提升为唯一 evidence chunk。
    /// </summary>
    private static void PromoteVisionDigestIntoChunks(SessionAttachedDocument doc, ReferencedDocumentDigest digest)
    {
        // Without a usable summary there is nothing to promote, so the OCR chunks stay as they
        // are.
        if (digest == null || string.IsNullOrWhiteSpace(digest.Summary)) return;
        var ext = string.IsNullOrWhiteSpace(doc.Extension) ? Path.GetExtension(doc.FileName) : doc.Extension;
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return;
        if (!VisionExtractExt.Contains(ext)) return;
        // OCR counts as substantive only when trimmed chunk text totals at least 80 characters and
        // one chunk is not the placeholder and has more than 8 characters; for example, a single
        // placeholder chunk fails both tests.
        var hasSubstantiveOcr = doc.Chunks.Sum(c => c.Content?.Trim().Length ?? 0) >= 80
            && doc.Chunks.Any(c => !string.IsNullOrWhiteSpace(c.Content)
                && !c.Content.Contains("[图片待视觉理解]", StringComparison.Ordinal)
                && c.Content.Trim().Length > 8);
        if (hasSubstantiveOcr) return;

        var body = digest.Summary.Trim();
        if (digest.KeyPoints is { Count: > 0 })
            body += "\n" + string.Join("\n", digest.KeyPoints.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => "· " + k));
        // Reusing the first chunk's id keeps ids stable; a new id is made only when the document
        // has no chunks.
        var chunkId = doc.Chunks.FirstOrDefault()?.ChunkId ?? Guid.NewGuid();
        doc.Chunks.Clear();
        doc.Chunks.Add(new SessionAttachedChunk
        {
            ChunkId = chunkId,
            DocumentId = doc.DocumentId,
            ChunkIndex = 0,
            Page = 1,
            Content = body,
            LocatorJson = "{\"page\":1,\"source\":\"scene_vl\"}"
        });
        // Evidence is pointed at the single promoted chunk so BuildFileEvidenceSection can still
        // find it.
        digest.EvidenceChunkIds.Clear();
        digest.EvidenceChunkIds.Add(chunkId);
    }

    /// <summary>
    /// Prefers the injected digester and falls back to HeuristicDigest when it is absent, returns
    /// null or throws.
    /// </summary>
    private async Task<ReferencedDocumentDigest> BuildDigestAsync(
        SessionAttachedDocument doc, string query, string profile, CancellationToken ct)
    {
        if (_digester != null)
        {
            try
            {
                // Digester errors are logged at debug level only and never fail the file.
                var d = await _digester.DigestAsync(doc, query, profile, _prompts, ct).ConfigureAwait(false);
                if (d != null) return d;
            }
            catch (Exception ex) { _logger.LogDebug("digest LLM 失败，回落启发式: {0}", ex.Message); }
        }

        return HeuristicDigest(doc, query, profile);
    }

    /// <summary>Renders one file's fair, self-contained evidence section and records chunk citations.</summary>
    private string BuildFileEvidenceSection(
        SessionAttachedDocument prepared, ReferencedDocumentDigest d, List<object> citations)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## {prepared.FileName}");
        sb.AppendLine("摘要: " + Trunc(d.Summary ?? "", 500));
        if (d.Toc.Count > 0)
        {
            sb.AppendLine("目录:");
            foreach (var t in d.Toc.Take(8))
                sb.AppendLine($"- {t.Title}" + (t.Page.HasValue ? $" (p.{t.Page})" : ""));
        }
        if (!string.IsNullOrWhiteSpace(d.QueryRelevance))
            sb.AppendLine("与问题相关: " + Trunc(d.QueryRelevance, 160));
        // Takes one to three evidence ids; ids that match no chunk are skipped below and add no
        // citation, so a section can end up with no evidence.
        var take = Math.Min(3, Math.Max(1, d.EvidenceChunkIds.Count));
        foreach (var eid in d.EvidenceChunkIds.Take(take))
        {
            var c = prepared.Chunks.FirstOrDefault(x => x.ChunkId == eid);
            if (c == null) continue;
            var pageTag = c.Page.HasValue ? $" p.{c.Page}" : "";
            sb.AppendLine($"--- [{prepared.FileName}]{pageTag} chunk#{c.ChunkIndex} id={c.ChunkId:N} ---");
            // Chunks longer than 480 characters are cut, so a cut body is 481 characters including
            // the ellipsis.
            var body = c.Content.Length > EvidenceChunkBodyChars ? c.Content[..EvidenceChunkBodyChars] + "…" : c.Content;
            sb.AppendLine(body);
            // KB-shaped citation plus the session extras.
            citations.Add(new
            {
                file_name = prepared.FileName, page = c.Page, chunk_id = c.ChunkId.ToString("N"),
                document_id = prepared.DocumentId.ToString("N"), chunk_index = c.ChunkIndex,
                source_kind = "attached_file"
            });
        }
        // Trailing newlines are trimmed so the assembler controls spacing between sections.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Fair multi-file assembler (section-based, input order): per-file soft cap first,
    /// then a whole-envelope shrink, then a hard cap — no later-file starvation.
    /// </summary>
    private static string AssembleFairEvidence(
        string header, IReadOnlyList<string> sections, IReadOnlyList<string> failureNames, int maxTotal)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(header);
        if (failureNames.Count > 0)
            sb.AppendLine("未解析: " + string.Join("、", failureNames.Take(12)));
        if (sections.Count == 0) return sb.ToString().TrimEnd();
        // The extra 32 characters leave room for separators; the budget never drops below 800 even
        // if the header is long.
        var used = sb.Length + 32;
        var remaining = Math.Max(800, maxTotal - used);
        // Example: header of about 40 characters, remaining ≈ 12000 − 72 = 11928; with 3 sections,
        // 11928/3 = 3976, capped to 2800 each. With 9 sections each gets about 1325. The floor of
        // 600 applies when there are many sections.
        var softCap = Math.Min(PerFileEvidenceSoftCap, Math.Max(600, remaining / Math.Max(1, sections.Count)));
        var capped = sections.Select(s => s.Length <= softCap ? s : s[..softCap] + "…").ToList();
        // Counts two characters per section for the newlines around it; if the capped sections
        // still overflow, all are cut to an equal share of at least 400.
        if (capped.Sum(s => s.Length + 2) > remaining)
        {
            var per = Math.Max(400, remaining / capped.Count);
            for (var i = 0; i < capped.Count; i++)
                if (capped[i].Length > per) capped[i] = capped[i][..per] + "…";
        }
        foreach (var s in capped) { sb.AppendLine(); sb.AppendLine(s); }
        var text = sb.ToString().TrimEnd();
        // Final hard cap on the whole text, the header included; it can still cut through the last
        // sections.
        if (text.Length > maxTotal) text = text[..maxTotal] + "\n…(已截断)";
        return text;
    }

    /// <summary>无 LLM 时的结构化启发式 digest（chunk 顺序 = 文档顺序）。</summary>
    public static ReferencedDocumentDigest HeuristicDigest(SessionAttachedDocument doc, string query, string profile)
    {
        var toc = new List<ReferencedDocumentTocEntry>();
        // Table of contents comes from the first line of 4–80 characters in each of the first 30
        // chunks; exact duplicates are skipped and at most 12 entries are kept.
        foreach (var c in doc.Chunks.Take(30))
        {
            var line = c.Content.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(l => l.Length is >= 4 and <= 80);
            if (line == null || toc.Any(t => string.Equals(t.Title, line, StringComparison.Ordinal))) continue;
            toc.Add(new ReferencedDocumentTocEntry
            {
                Title = line.Length > 40 ? line[..40] + "…" : line,
                Page = c.Page,
                ChunkHint = $"chunk#{c.ChunkIndex}"
            });
            if (toc.Count >= 12) break;
        }

        // The summary is the first three chunks joined, cut to 400 characters; an empty result is
        // replaced below by a line stating the file name and chunk count.
        var sampleText = string.Join("\n", doc.Chunks.Take(3).Select(c => c.Content));
        var summary = sampleText.Length > 400 ? sampleText[..400] + "…" : sampleText;

        // 与问题最相关 evidence：按 query 词重叠在前，否则按文档顺序取头部
        var q = (query ?? "").Trim();
        // With a query, each chunk scores the number of space-separated query terms of 2+
        // characters it contains, case-insensitive; with no query, the score is 1/(i+1) so earlier
        // chunks rank first. The sort is stable, so ties keep document order, and the top four are
        // kept.
        var evidence = doc.Chunks
            .Select((c, i) => (chunk: c, score: string.IsNullOrEmpty(q) ? 1.0 / (i + 1) : q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Count(t => t.Length >= 2 && c.Content.Contains(t, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(x => x.score)
            .Take(4)
            .Select(x => x.chunk.ChunkId)
            .ToList();
        // Only reached when the document has no chunks, so the fallback also yields an empty list.
        if (evidence.Count == 0)
            evidence = doc.Chunks.Take(3).Select(c => c.ChunkId).ToList();

        return new ReferencedDocumentDigest
        {
            SessionDocumentId = doc.DocumentId,
            FileName = doc.FileName,
            Summary = string.IsNullOrWhiteSpace(summary) ? $"文档《{doc.FileName}》，共 {doc.Chunks.Count} 个片段。" : summary,
            Toc = toc,
            KeyPoints = toc.Take(5).Select(t => t.Title).ToList(),
            QueryRelevance = string.IsNullOrWhiteSpace(q) ? "用户未提问，已提取结构摘要。" : $"已按问题「{Trunc(q, 40)}」选取相关片段。",
            EvidenceChunkIds = evidence,
            PromptProfile = profile
        };
    }

    /// <summary>
    /// Reads the files_json parameter, or the input context's attached_files_json when that is
    /// blank; the JSON must be an array of objects.
    /// </summary>
    private static List<FileRef> ResolveFiles(Dictionary<string, object> parameters, UserInput input)
    {
        var list = new List<FileRef>();
        var json = parameters.GetValueOrDefault("files_json")?.ToString();
        // The context fallback is used only when the parameter is missing or whitespace.
        if (string.IsNullOrWhiteSpace(json) && input.Context.TryGetValue("attached_files_json", out var ctxJson))
            json = ctxJson?.ToString();

        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var path = el.TryGetProperty("path", out var p) ? p.GetString() : null;
                    var name = el.TryGetProperty("filename", out var f) ? f.GetString() : null;
                    var origin = el.TryGetProperty("origin_path", out var op) ? op.GetString() : null;
                    var hash = el.TryGetProperty("content_hash", out var ch) ? ch.GetString() : null;
                    // Entries without a path are skipped; a missing filename defaults to the last
                    // path segment, and origin_path and content_hash are optional.
                    if (!string.IsNullOrWhiteSpace(path))
                        list.Add(new FileRef { Path = path, FileName = name ?? Path.GetFileName(path), OriginPath = origin, ContentHash = hash });
                }
            }
            catch { /* ignore */ }
        }

        return list;
    }

    /// <summary>
    /// Hard-failure result carrying the elapsed time; used only for input problems and unexpected
    /// errors.
    /// </summary>
    private static ToolResult Fail(Stopwatch sw, string msg) => new()
    {
        ToolName = ToolName, Success = false, ErrorMessage = msg, ExecutionTime = sw.Elapsed
    };

    /// <summary>
    /// Adds an ellipsis when cutting, so truncated output is n + 1 characters long.
    /// </summary>
    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    /// <summary>
    /// Accepts any parameters; the real checks for ids and files happen inside ExecuteAsync.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
        => new() { IsValid = true, ValidatedParameters = parameters ?? new() };

    public ToolHelpInfo GetHelpInfo() => new()
    {
        Name = Name,
        Description = Description,
        Examples = new[] { "{\"files_json\":\"[{\\\"path\\\":\\\"...\\\",\\\"filename\\\":\\\"a.pdf\\\"}]\"}" },
        Notes = new[] { "Batch prepare attached files; produce digests + KB-shaped citations." }
    };

    /// <summary>
    /// Holds no resources that need setup or teardown, so both lifecycle hooks report success at
    /// once.
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    /// <summary>
    /// One resolved file entry; ContentHash, when given, lets PrepareOneAsync skip hashing the
    /// file.
    /// </summary>
    private sealed class FileRef
    {
        public string Path { get; init; } = "";
        public string FileName { get; init; } = "";
        public string? OriginPath { get; init; }
        public string? ContentHash { get; init; }
    }
}
