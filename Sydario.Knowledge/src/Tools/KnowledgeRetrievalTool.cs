/*
 * Runs a per-user knowledge-base search and returns the matching chunks as both readable text and
 * structured data with citations. ExecuteAsync resolves the user, turns the loosely typed
 * parameter dictionary into a KnowledgeSearchQuery, and calls EnsureReadyAsync before SearchAsync
 * on the injected service. A search with no hits still counts as success: it carries the
 * SoftNoKnowledge marker, so callers can tell "nothing found" apart from a failure. Any exception
 * is logged and returned as a failed ToolResult rather than thrown.
 */
using System.Diagnostics;
using System.Text.Json;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using Sydario.Knowledge.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Knowledge.Tools;

/// <summary>意图路由工具：知识库检索（Word/Excel 等）</summary>
public sealed class KnowledgeRetrievalTool : ITool
{
    /// <summary>
    /// Marker for an empty search. It is set both as ErrorMessage and as Metadata["soft_result"] on
    /// a result whose Success is still true.
    /// </summary>
    public const string SoftNoKnowledge = "no_knowledge_found";

    /// <summary>
    /// Search backend. It must be made ready before each search.
    /// </summary>
    private readonly IKnowledgeBaseService _kb;
    private readonly IWslContainerdLogger _logger;

    public KnowledgeRetrievalTool(IKnowledgeBaseService kb, IWslContainerdLogger logger)
    {
        _kb = kb ?? throw new ArgumentNullException(nameof(kb));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "knowledge_retrieval";
    public string Description => "检索用户知识库文档分块（Word/Excel/TXT/JSON/PDF 等；支持关键词与语义混合检索）。当用户要分析/引用「我的简历、文档、资料、知识库、PDF」时必须先调用本工具，禁止臆造文档内容。命中结果含 page/chunk_id，回答时应引用出处。";
    public string Version => "1.1.0";
    public ToolCategory Category => ToolCategory.DataSearch;
    public int Priority => 2;
    public bool IsAvailable => true;

    /// <summary>
    /// Describes the inputs to the router only. A new array is built on each read, and ExecuteAsync
    /// does its own parsing instead of reading the defaults from here.
    /// </summary>
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter { Name = "user_id", Type = typeof(string), Description = "用户ID", IsRequired = true },
        new ToolParameter { Name = "query", Type = typeof(string), Description = "检索关键词或用户原问", IsRequired = false },
        new ToolParameter { Name = "max_count", Type = typeof(int), Description = "最大分块数", IsRequired = false, DefaultValue = 8 },
        new ToolParameter { Name = "filename_keyword", Type = typeof(string), Description = "可选：按文件名缩小范围", IsRequired = false },
        new ToolParameter { Name = "document_id", Type = typeof(string), Description = "可选：限定文档 UUID", IsRequired = false },
        new ToolParameter { Name = "document_ids", Type = typeof(string), Description = "可选：多个文档 UUID，逗号分隔", IsRequired = false },
        new ToolParameter { Name = "tags", Type = typeof(string), Description = "可选：标签，逗号分隔", IsRequired = false },
        new ToolParameter { Name = "imported_after", Type = typeof(string), Description = "可选：仅检索该时间之后导入的文档（ISO8601）", IsRequired = false }
    };

    public IntentType[] SupportedIntents => new[]
    {
        IntentType.CapabilityQuery,
        IntentType.DataAnalysis,
        IntentType.TechnicalSupport
    };

    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The user from the input wins, and the "user_id" parameter is only a fallback. If
            // both are blank, the result is a failure without any search.
            var userId = input?.UserId;
            if (string.IsNullOrWhiteSpace(userId))
                userId = parameters.GetValueOrDefault("user_id")?.ToString();
            if (string.IsNullOrWhiteSpace(userId))
                return new ToolResult { ToolName = Name, Success = false, ErrorMessage = "用户ID不能为空", ExecutionTime = sw.Elapsed };

            // Only a missing or null "query" falls back to input.Content. An explicit empty string
            // stays empty, and a null Content gives "".
            var query = parameters.GetValueOrDefault("query")?.ToString() ?? input?.Content ?? "";
            var filename = parameters.GetValueOrDefault("filename_keyword")?.ToString();
            // Default 8. A parsable value is clamped to 1..20, so "50" becomes 20, "0" becomes 1,
            // and "abc" keeps 8.
            var maxCount = 8;
            if (parameters.TryGetValue("max_count", out var mcObj)
                && int.TryParse(mcObj?.ToString(), out var mc))
                maxCount = Math.Clamp(mc, 1, 20);

            // An unparsable document_id is silently ignored rather than reported.
            Guid? docId = null;
            if (parameters.TryGetValue("document_id", out var didObj) && Guid.TryParse(didObj?.ToString(), out var did))
                docId = did;

            IReadOnlyList<Guid>? docIds = null;
            // Accepts ',', ';' or '|' as separators and drops invalid GUIDs. For example, "x;
            // <guid>" yields one id.
            if (parameters.TryGetValue("document_ids", out var documentIdsObj) &&
                !string.IsNullOrWhiteSpace(documentIdsObj?.ToString()))
            {
                docIds = new List<Guid>();
                foreach (var part in documentIdsObj!.ToString()!.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (Guid.TryParse(part, out var g))
                        ((List<Guid>)docIds).Add(g);
                }
                // If no part parsed, the list is reset to null so that no filter is sent instead
                // of an empty one.
                if (docIds.Count == 0)
                    docIds = null;
            }

            // Tags use the same separators, with entries trimmed and empty ones removed.
            IReadOnlyList<string>? tags = null;
            var tagsStr = parameters.GetValueOrDefault("tags")?.ToString();
            if (!string.IsNullOrWhiteSpace(tagsStr))
            {
                var parts = tagsStr.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                tags = parts.Where(t => t.Length > 0).ToList();
            }

            DateTime? importedAfter = null;
            // Parsed with DateTime.TryParse. An unparsable value just means no date filter.
            if (parameters.TryGetValue("imported_after", out var iaObj) && DateTime.TryParse(iaObj?.ToString(), out var ia))
                importedAfter = ia;

            // Awaited before the search so the knowledge base is ready when SearchAsync runs.
            await _kb.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);

            var hits = await _kb.SearchAsync(new KnowledgeSearchQuery
            {
                UserId = userId,
                Query = query,
                DocumentId = docIds is { Count: 1 } ? docIds[0] : docId,
                DocumentIds = docIds,
                Tags = tags,
                ImportedAfter = importedAfter,
                FilenameKeyword = filename,
                MaxCount = maxCount
            }, cancellationToken).ConfigureAwait(false);

            // An empty hit list is logged with the query cut to 80 characters.
            if (hits.Count == 0)
            {
                _logger.LogInformation("knowledge_retrieval 无命中 user={0} q={1}", userId, Trunc(query, 80));
                // Success stays true with empty Data and citations. The guidance text is placed in
                // Metadata["message"].
                return new ToolResult
                {
                    ToolName = Name,
                    Success = true,
                    Data = Array.Empty<object>(),
                    ErrorMessage = SoftNoKnowledge,
                    ExecutionTime = sw.Elapsed,
                    Metadata = new Dictionary<string, object>
                    {
                        ["message"] = "no_knowledge_found：知识库中未找到与当前问题相关的文档片段。可提示用户先在「知识库文档管理」中导入，或换关键词。",
                        ["count"] = 0,
                        ["soft_result"] = SoftNoKnowledge,
                        ["citations"] = Array.Empty<object>()
                    }
                };
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"检索到 {hits.Count} 条知识库片段：");
            var structured = new List<object>();
            var citations = new List<object>();
            foreach (var h in hits)
            {
                // Page is nullable, so the header shows " p.N" only when a page is known.
                var pageLabel = h.Page is { } p ? $" p.{p}" : "";
                sb.AppendLine($"--- [{h.OriginalFilename}]{pageLabel} chunk#{h.ChunkIndex} id={h.ChunkId:N} ---");
                // The text is capped at 1200 characters plus "…" here only. The structured entry
                // below keeps the full Content.
                sb.AppendLine(h.Content.Length > 1200 ? h.Content[..1200] + "…" : h.Content);

                // Ids are written as strings in "N" format (32 hex digits, no hyphens). This
                // matches the text header and the citation list.
                var citation = new
                {
                    file = h.OriginalFilename,
                    page = h.Page,
                    chunkId = h.ChunkId.ToString("N"),
                    documentId = h.DocumentId.ToString("N"),
                    chunkIndex = h.ChunkIndex,
                    retrievalSource = "knowledge_base"
                };
                citations.Add(citation);
                // Unlike the citation, the structured entry holds the raw Guid values and the
                // score and locator for each hit.
                structured.Add(new
                {
                    documentId = h.DocumentId,
                    chunkId = h.ChunkId,
                    file = h.OriginalFilename,
                    extension = h.Extension,
                    chunkIndex = h.ChunkIndex,
                    page = h.Page,
                    locator = h.LocatorJson,
                    tags = h.Tags,
                    text = h.Content,
                    score = h.Score,
                    citation
                });
            }

            // A second pass over the hits adds a compact citation list after the chunk bodies, so
            // the reader sees each file, page and id once more.
            sb.AppendLine();
            sb.AppendLine("【引用】");
            foreach (var h in hits)
            {
                var pg = h.Page is { } p ? $"，第 {p} 页" : "";
                sb.AppendLine($"- {h.OriginalFilename}{pg}（document_id={h.DocumentId:N}，chunk_id={h.ChunkId:N}）");
            }

            var message = sb.ToString();
            _logger.LogInformation("knowledge_retrieval 命中 {0} 条 user={1}", hits.Count, userId);

            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = structured,
                ExecutionTime = sw.Elapsed,
                Metadata = new Dictionary<string, object>
                {
                    ["message"] = message,
                    ["count"] = hits.Count,
                    ["files"] = string.Join(",", hits.Select(h => h.OriginalFilename).Distinct().Take(5)),
                    ["citations"] = citations,
                    ["citations_json"] = JsonSerializer.Serialize(citations)
                }
            };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, ends here and comes back as Success = false
            // with the exception message.
            _logger.LogError(ex, "knowledge_retrieval 失败");
            return new ToolResult { ToolName = Name, Success = false, ErrorMessage = ex.Message, ExecutionTime = sw.Elapsed };
        }
    }

    /// <summary>
    /// Always reports valid. A null dictionary is replaced by an empty one.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
        => new() { IsValid = true, ValidatedParameters = parameters ?? new Dictionary<string, object>() };

    public ToolHelpInfo GetHelpInfo() => new()
    {
        Name = Name,
        Description = Description,
        Examples = new[] { "{\"query\":\"简历\",\"max_count\":8}" },
        Notes = new[] { "Do not invent document contents; always retrieve first.", "Cite page/chunk_id when available." }
    };

    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    /// <summary>
    /// Returns "" for null or empty input and s unchanged when it fits. Otherwise it returns the
    /// first n characters plus "…", so 100 characters with n = 80 give 80 characters plus "…".
    /// </summary>
    private static string Trunc(string? s, int n) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= n ? s : s[..n] + "…";
}
