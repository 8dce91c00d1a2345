/*
 * Finds a user's stored memories that are relevant to a query, and turns them into summaries or a
 * length-bounded prompt context. Retrieval embeds the query, runs a similarity search for twice
 * the requested count, loads the full items, rescores them, sorts by relevance and caches both the
 * vector hits and the final results under keys built from user, query and count. Concurrent
 * callers with the same key share one in-flight task until it completes. Context building merges
 * recent session memories with retrieval results, packs them into a character budget by importance
 * tier, and attaches a statistical summary, a token estimate and a quality score. Summaries load
 * memories by id and apply one of four text strategies.
 */
using System.Collections.Concurrent;
using Sydario.Memory.Cache;
using Sydario.Memory.Configuration;
using Sydario.Memory.Core;
using Sydario.Memory.Diagnostics;
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Sydario.Memory.Storage;
using Microsoft.Extensions.Options;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Services;

/// <summary>
/// 记忆检索服务实现
/// </summary>
public class MemoryRetrievalService : IMemoryRetrievalService
{
    private readonly IMemoryManager _memoryManager;
    private readonly IMemoryStorage _storage;
    private readonly IMemoryVectorStorage _vectorStorage;
    private readonly IMemoryEmbeddingGenerator _embeddingGenerator;
    private readonly IMemoryRelevanceScorer _relevanceScorer;
    private readonly IWslContainerdLogger _logger;
    private readonly IMemoryCache _cache;
    private readonly MemorySystemOptions _options;

    /// <summary>
    /// Maps a result cache key to the task computing it, so identical retrievals that overlap in
    /// time await one computation instead of each searching and scoring;
    /// RetrieveRelevantMemoriesAsync removes the entry once it has awaited the task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<MemoryResult[]>> _inflightRetrievals = new();

    public MemoryRetrievalService(
        IMemoryManager memoryManager,
        IMemoryStorage storage,
        IMemoryVectorStorage vectorStorage,
        IMemoryEmbeddingGenerator embeddingGenerator,
        IMemoryRelevanceScorer relevanceScorer,
        IWslContainerdLogger logger,
        IOptions<MemorySystemOptions> options,
        IMemoryCache cache)
    {
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _vectorStorage = vectorStorage ?? throw new ArgumentNullException(nameof(vectorStorage));
        _embeddingGenerator = embeddingGenerator ?? throw new ArgumentNullException(nameof(embeddingGenerator));
        _relevanceScorer = relevanceScorer ?? throw new ArgumentNullException(nameof(relevanceScorer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Options.Value is read once here, so every later setting read (thresholds, TTLs, weights,
        // summary length) comes from this captured instance.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <summary>
    /// 检索相关记忆
    /// </summary>
    public async Task<MemoryResult[]> RetrieveRelevantMemoriesAsync(
        string userId,
        string query,
        int maxCount = 10,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始检索相关记忆，用户: {0}, 查询: {1}, 最大数量: {2}", userId, query, maxCount);

            // 1. 检查缓存
            var cacheKey = $"rel:{userId}:{query}:{maxCount}";
            // The key includes maxCount, so the same query with a different count is a separate
            // entry: "rel:u1:hello:10" and "rel:u1:hello:5" never share results.
            if (await _cache.GetAsync<MemoryResult[]>(cacheKey, cancellationToken) is { } cachedResult)
            {
                _logger.LogDebug("检索命中缓存: {0}", cacheKey);
                MemoryMetrics.RecordCacheHit();
                return cachedResult;
            }
            MemoryMetrics.RecordCacheMiss();

            // 2. 防止并发相同检索重复计算（缓存击穿防护）
            var inflight = _inflightRetrievals.GetOrAdd(cacheKey, _ => RetrieveCoreAsync(userId, query, maxCount, cacheKey, cancellationToken));
            try
            {
                using (MemoryMetrics.StartTimer())
                    return await inflight;
            }
            finally
            {
                // Whichever awaiting caller finishes first removes the entry; calls after that
                // read the result cache written inside RetrieveCoreAsync, or start a new task if
                // the core failed or returned no hits.
                _inflightRetrievals.TryRemove(cacheKey, out _);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "相关记忆检索失败，用户: {0}", userId);
            // Rethrows after logging, so BuildMemoryContextAsync receives the original exception
            // and turns it into a failed context.
            throw;
        }
    }

    /// <summary>
    /// 检索核心逻辑（向量搜索 + 评分），被缓存击穿防护包裹
    /// </summary>
    private async Task<MemoryResult[]> RetrieveCoreAsync(
        string userId,
        string query,
        int maxCount,
        string cacheKey,
        CancellationToken cancellationToken)
    {
        try
        {
            // 1. 生成查询向量
            var queryEmbedding = await _embeddingGenerator.GenerateEmbeddingAsync(query, cancellationToken);

            // 2. 执行向量搜索
            var vectorCacheKey = $"vec:{userId}:{query}:{maxCount}";
            // Vector hits are cached under a "vec:" key with their own TTL, separate from the
            // final results, so a result-cache miss can still reuse the search if the vector entry
            // has not expired.
            VectorSearchResult[]? vectorResults;
            if (await _cache.GetAsync<VectorSearchResult[]>(vectorCacheKey, cancellationToken) is { } cachedVec)
            {
                vectorResults = cachedVec;
            }
            else
            {
                // Requests twice the final count (10 becomes 20) so the relevance scorer can
                // reorder candidates before Take(maxCount) trims them; the configured similarity
                // threshold is passed through to the storage search.
                vectorResults = await _vectorStorage.SearchSimilarAsync(
                    queryEmbedding,
                    userId,
                    maxCount * 2,
                    _options.Retrieval.SimilarityThreshold,
                    cancellationToken);

                await _cache.SetAsync(vectorCacheKey, vectorResults, _options.Retrieval.VectorResultCacheTtl, cancellationToken);
            }

            // Returning here skips the result-cache write, so the next identical call repeats the
            // core path, although the vector cache now holds the empty array.
            if (vectorResults.Length == 0)
            {
                _logger.LogDebug("向量搜索无结果，用户: {0}", userId);
                return Array.Empty<MemoryResult>();
            }

            // 3. 获取完整的记忆项
            var memoryIds = vectorResults.Select(r => r.MemoryId).ToArray();
            // The scorer's output, not the id list, decides which entries appear; each score is
            // matched back to its item by Id, and a score whose item is missing from the batch
            // produces a result wrapping an empty MemoryItem.
            var memories = await _storage.GetBatchAsync(memoryIds, cancellationToken);

            // 4. 计算相关性分数
            var relevanceScores = await _relevanceScorer.CalculateRelevanceScoresAsync(
                memories.ToList().ToArray(),
                query,
                _options.Retrieval.RelevanceWeights,
                cancellationToken);

            // 5. 按相关性排序并返回结果
            var results = relevanceScores
                .Select(relevance => new MemoryResult
                {
                    Memory = memories.FirstOrDefault(m => m.Id == relevance.MemoryId) ?? new MemoryItem(),
                    RelevanceScore = relevance.RelevanceScore,
                    SemanticSimilarity = relevance.SemanticSimilarity,
                    TimeDecayScore = relevance.TimeDecayScore,
                    AccessFrequencyScore = relevance.AccessFrequencyScore,
                    ImportanceScore = relevance.ImportanceScore,
                    CompositeScore = relevance.RelevanceScore,
                    MatchReason = relevance.MatchReason
                })
                .OrderByDescending(r => r.RelevanceScore)
                .Take(maxCount)
                .ToArray();

            // Results are already sorted by RelevanceScore descending and cut to maxCount;
            // CompositeScore simply repeats RelevanceScore.
            _logger.LogInformation("相关记忆检索完成，用户: {0}, 结果数量: {1}", userId, results.Length);

            // 6. 写入缓存
            await _cache.SetAsync(cacheKey, results, _options.Retrieval.ResultCacheTtl, cancellationToken);

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检索核心流程失败，用户: {0}", userId);
            throw;
        }
    }

    /// <summary>
    /// 构建记忆上下文
    /// </summary>
    public async Task<MemoryContext> BuildMemoryContextAsync(
        string userId,
        string sessionId,
        string currentQuery,
        int maxContextLength = 4000,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始构建记忆上下文，用户: {0}, 会话: {1}, 查询: {2}", userId, sessionId, currentQuery);

            // 1. 获取会话中的记忆
            var sessionQuery = new MemoryQuery
            {
                UserId = userId,
                SessionId = sessionId,
                MaxResults = 50,
                IncludeExpired = false,
                SortField = MemorySortField.CreatedAt,
                SortDirection = SortDirection.Descending
            };
            // Takes at most 50 non-expired items from this session, newest first, independent of
            // the query text.
            var sessionMemories = await _storage.QueryAsync(sessionQuery, cancellationToken);

            // 2. 检索与当前查询相关的记忆
            var relevantMemories = await RetrieveRelevantMemoriesAsync(
                userId,
                currentQuery,
                20,
                cancellationToken);

            // 3. 合并和去重记忆
            var allMemories = new Dictionary<string, MemoryResult>();

            // 添加会话记忆
            foreach (var memory in sessionMemories)
            {
                // Session items carry a fixed 0.8 relevance and none of the component scores, so
                // they sort above retrieval hits that scored lower.
                allMemories[memory.Id] = new MemoryResult
                {
                    Memory = memory,
                    RelevanceScore = 0.8f, // 会话记忆默认高相关性
                    MatchReason = "会话记忆"
                };
            }

            // 添加相关性记忆
            foreach (var relevantMemory in relevantMemories)
            {
                // Retrieval results are added second, so when an item appears in both sets its
                // computed entry replaces the session entry; an item scored 0.6 ends at 0.6 with
                // the scorer's match reason instead of 0.8. Sorting then uses relevance, then
                // Importance, then CreatedAt, each descending.
                allMemories[relevantMemory.Memory.Id] = relevantMemory;
            }

            // 4. 按相关性和重要性排序
            var sortedMemories = allMemories.Values
                .OrderByDescending(m => m.RelevanceScore)
                .ThenByDescending(m => m.Memory.Importance)
                .ThenByDescending(m => m.Memory.CreatedAt)
                .ToArray();

            // 5. 构建智能上下文
            var contextText = await BuildIntelligentContextAsync(
                sortedMemories,
                maxContextLength,
                cancellationToken);

            // 6. 生成上下文摘要
            var summary = await GenerateContextSummaryAsync(sortedMemories, cancellationToken);

            // RelevantMemories holds every merged entry, even those the character budget left out
            // of ContextText; ContextLength counts characters of the packed text only.
            var memoryContext = new MemoryContext
            {
                UserId = userId,
                SessionId = sessionId,
                RelevantMemories = sortedMemories,
                Summary = summary,
                ContextText = contextText,
                ContextLength = contextText.Length,
                EstimatedTokenCount = EstimateTokenCount(contextText),
                BuiltAt = DateTime.UtcNow,
                IsSuccess = true,
                QualityScore = CalculateContextQuality(sortedMemories, contextText)
            };

            _logger.LogInformation("记忆上下文构建完成，用户: {0}, 记忆数量: {1}, 上下文长度: {2}, 质量评分: {3}",
                userId, memoryContext.RelevantMemories.Length, memoryContext.ContextLength, memoryContext.QualityScore);

            return memoryContext;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆上下文构建失败，用户: {0}", userId);

            // Failures are not rethrown: callers get IsSuccess false, the exception message and no
            // memories, so they must check IsSuccess before using the context.
            return new MemoryContext
            {
                UserId = userId,
                SessionId = sessionId,
                IsSuccess = false,
                ErrorMessage = ex.Message,
                BuiltAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// 获取记忆摘要
    /// </summary>
    public async Task<MemorySummary> GetMemorySummaryAsync(
        string userId,
        string[] memoryIds,
        SummaryType summaryType = SummaryType.Content,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始生成记忆摘要，用户: {0}, 记忆数量: {1}, 类型: {2}", 
                userId, memoryIds.Length, summaryType);

            // 1. 获取记忆内容
            var memories = new List<MemoryItem>();
            var totalLength = 0;

            // Ids with no stored item come back null and are skipped; totalLength sums the
            // character counts of the items that were found.
            var batchMemories = await _storage.GetBatchAsync(memoryIds, cancellationToken);
            foreach (var memory in batchMemories)
            {
                if (memory != null)
                {
                    memories.Add(memory);
                    totalLength += memory.Content.Length;
                }
            }

            // When nothing is found, a placeholder summary with zero lengths and ratio 1.0 is
            // returned before any summary strategy runs.
            if (memories.Count == 0)
            {
                return new MemorySummary
                {
                    UserId = userId,
                    MemoryIds = memoryIds,
                    SummaryContent = "无可用记忆内容",
                    Type = summaryType,
                    OriginalLength = 0,
                    SummaryLength = 0,
                    CompressionRatio = 1.0f
                };
            }

            // 2. 根据类型生成摘要
            var summaryContent = summaryType switch
            {
                SummaryType.Content => await GenerateContentSummaryAsync(memories, cancellationToken),
                SummaryType.KeyInformation => await GenerateKeyInformationSummaryAsync(memories, cancellationToken),
                SummaryType.Timeline => await GenerateTimelineSummaryAsync(memories, cancellationToken),
                SummaryType.Topic => await GenerateTopicSummaryAsync(memories, cancellationToken),
                _ => await GenerateContentSummaryAsync(memories, cancellationToken)
            };

            // 3. 提取关键信息
            var allContent = string.Join("\n\n", memories.Select(m => m.Content));
            // Key information is extracted from the joined content regardless of summaryType; for
            // the KeyInformation type the same extraction also ran inside the summary step.
            var keyInformation = await ExtractKeyInformationAsync(allContent, cancellationToken);

            // CompressionRatio is summary length over original length: a 300-character summary of
            // 1200 characters gives 0.25. Content truncation appends "...", so that ratio can
            // slightly exceed the configured length over the total.
            var summary = new MemorySummary
            {
                UserId = userId,
                MemoryIds = memoryIds,
                SummaryContent = summaryContent,
                KeyInformation = keyInformation,
                Type = summaryType,
                CompressionRatio = (float)summaryContent.Length / totalLength,
                OriginalLength = totalLength,
                SummaryLength = summaryContent.Length,
                CreatedAt = DateTime.UtcNow
            };

            _logger.LogInformation("记忆摘要生成完成，用户: {0}, 压缩比例: {1}", userId, summary.CompressionRatio);

            return summary;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆摘要生成失败，用户: {0}", userId);
            throw;
        }
    }

    #region 私有方法

    /// <summary>
    /// Packs formatted entries into maxLength characters tier by tier, Critical then High, Medium
    /// and Low, keeping the incoming sort order inside each tier. Entries whose Importance is none
    /// of these four values are never included. currentLength counts entry text only, not the
    /// two-character separators added by the final join.
    /// </summary>
    private async Task<string> BuildIntelligentContextAsync(
        MemoryResult[] memories,
        int maxLength,
        CancellationToken cancellationToken)
    {
        if (memories.Length == 0)
        {
            return string.Empty;
        }

        var contextParts = new List<string>();
        var currentLength = 0;

        // 按照重要性和相关性分层构建上下文
        var layers = new[]
        {
            memories.Where(m => m.Memory.Importance == MemoryImportance.Critical).ToArray(),
            memories.Where(m => m.Memory.Importance == MemoryImportance.High).ToArray(),
            memories.Where(m => m.Memory.Importance == MemoryImportance.Medium).ToArray(),
            memories.Where(m => m.Memory.Importance == MemoryImportance.Low).ToArray()
        };

        foreach (var layer in layers)
        {
            foreach (var memoryResult in layer)
            {
                var memoryText = FormatMemoryForContext(memoryResult);
                
                // When the next entry would overflow, it is compressed into the remaining space
                // only if more than 100 characters remain; either way the rest of this tier is
                // skipped. Example: budget 4000, used 3850, entry 400 gives remaining 150, so a
                // 153-character compressed entry is added.
                if (currentLength + memoryText.Length > maxLength)
                {
                    // 尝试压缩记忆文本
                    var remainingSpace = maxLength - currentLength;
                    if (remainingSpace > 100)
                    {
                        var compressedText = await CompressMemoryTextAsync(memoryText, remainingSpace, cancellationToken);
                        contextParts.Add(compressedText);
                    }
                    break;
                }

                contextParts.Add(memoryText);
                currentLength += memoryText.Length;
            }

            // currentLength is not advanced by a compressed entry, so unless the budget was filled
            // exactly, the next tier is still tried and its entries that fit are added.
            if (currentLength >= maxLength)
            {
                break;
            }
        }

        return string.Join("\n\n", contextParts);
    }

    /// <summary>
    /// Produces one space-separated line: a "[Type|Importance]" tag, the content, then tags and
    /// match reason only when present.
    /// </summary>
    private string FormatMemoryForContext(MemoryResult memoryResult)
    {
        var memory = memoryResult.Memory;
        var parts = new List<string>();

        // 添加记忆类型和重要性标记
        parts.Add($"[{memory.Type}|{memory.Importance}]");

        // 添加内容
        parts.Add(memory.Content);

        // 添加标签（如果有）
        if (memory.Tags.Length>0)
        {
            parts.Add($"标签: {string.Join(", ", memory.Tags)}");
        }

        // 添加匹配原因
        if (!string.IsNullOrEmpty(memoryResult.MatchReason))
        {
            parts.Add($"匹配原因: {memoryResult.MatchReason}");
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Text that fits is returned unchanged; otherwise it keeps maxLength/2 characters from each
    /// end joined by "...", so maxLength 101 yields 50 + 3 + 50 = 103 characters.
    /// </summary>
    private Task<string> CompressMemoryTextAsync(string text, int maxLength, CancellationToken cancellationToken)
    {
        if (text.Length <= maxLength)
        {
            return Task.FromResult(text);
        }

        // 简单的截断压缩（实际应用中可以使用更智能的摘要算法）
        var halfLength = maxLength / 2;
        var firstPart = text.Substring(0, halfLength);
        var lastPart = text.Substring(text.Length - halfLength);
        
        return Task.FromResult($"{firstPart}...{lastPart}");
    }

    /// <summary>
    /// Builds a statistics line: the total count, then a count per Type and per Importance, each
    /// group in the order its key first appears in the sorted array, all joined by "; ".
    /// </summary>
    private Task<string> GenerateContextSummaryAsync(MemoryResult[] memories, CancellationToken cancellationToken)
    {
        if (memories.Length == 0)
        {
            return Task.FromResult("无相关记忆");
        }

        var summaryParts = new List<string>();

        // 按类型分组统计
        var typeGroups = memories.GroupBy(m => m.Memory.Type);
        summaryParts.Add($"相关记忆数量: {memories.Length}");

        foreach (var group in typeGroups)
        {
            summaryParts.Add($"{group.Key}记忆: {group.Count()}条");
        }

        // 按重要性分组统计
        var importanceGroups = memories.GroupBy(m => m.Memory.Importance);
        foreach (var group in importanceGroups)
        {
            summaryParts.Add($"{group.Key}重要性: {group.Count()}条");
        }

        return Task.FromResult(string.Join("; ", summaryParts));
    }

    /// <summary>
    /// Joins all contents with blank lines and cuts at SummaryMaxLength, appending "..." only when
    /// something was cut.
    /// </summary>
    private Task<string> GenerateContentSummaryAsync(List<MemoryItem> memories, CancellationToken cancellationToken)
    {
        var allContent = string.Join("\n\n", memories.Select(m => m.Content));
        
        // 简单的内容摘要（截断）
        var maxLength = _options.Processing.SummaryMaxLength;
        if (allContent.Length <= maxLength)
        {
            return Task.FromResult(allContent);
        }

        return Task.FromResult(allContent.Substring(0, maxLength) + "...");
    }

    private Task<string> GenerateKeyInformationSummaryAsync(List<MemoryItem> memories, CancellationToken cancellationToken)
    {
        var allContent = string.Join("\n\n", memories.Select(m => m.Content));
        // ExtractKeyInformationAsync returns an already completed task, so Result returns the
        // keywords immediately; each becomes a "Type: Content" line.
        var keyInfo = ExtractKeyInformationAsync(allContent, cancellationToken).Result;
        
        return Task.FromResult(string.Join("\n", keyInfo.Select(ki => $"{ki.Type}: {ki.Content}")));
    }

    /// <summary>
    /// Lists memories oldest first, each as a minute-precision timestamp plus up to 50 leading
    /// characters; "..." is appended even when the content is shorter than 50.
    /// </summary>
    private Task<string> GenerateTimelineSummaryAsync(List<MemoryItem> memories, CancellationToken cancellationToken)
    {
        var sortedMemories = memories.OrderBy(m => m.CreatedAt).ToArray();
        var timeline = sortedMemories.Select(m => $"{m.CreatedAt:yyyy-MM-dd HH:mm}: {m.Content.Substring(0, Math.Min(50, m.Content.Length))}...");
        
        return Task.FromResult(string.Join("\n", timeline));
    }

    /// <summary>
    /// Only counts memories per Type; their contents are not read.
    /// </summary>
    private Task<string> GenerateTopicSummaryAsync(List<MemoryItem> memories, CancellationToken cancellationToken)
    {
        // 简单的主题分类（实际应用中可以使用更智能的主题建模）
        var topics = memories.GroupBy(m => m.Type).ToArray();
        var topicSummary = new List<string>();

        foreach (var topic in topics)
        {
            topicSummary.Add($"{topic.Key}主题: {topic.Count()}条记忆");
        }

        return Task.FromResult(string.Join("; ", topicSummary));
    }

    /// <summary>
    /// Splits on whitespace, keeps tokens longer than two characters that start with an uppercase
    /// letter, groups exact matches and returns the ten most frequent. Importance is count / 10
    /// capped at 1, so a word seen 4 times scores 0.4. Tokens starting with characters that have no
    /// case, such as CJK ideographs, are never kept.
    /// </summary>
    private Task<KeyInformation[]> ExtractKeyInformationAsync(string content, CancellationToken cancellationToken)
    {
        // 简单的关键词提取（实际应用中可以使用更智能的NLP方法）
        var keywords = content.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2 && char.IsUpper(w[0]))
            .GroupBy(w => w)
            .OrderByDescending(g => g.Count())
            .Take(10)
            .Select(g => new KeyInformation
            {
                Type = "关键词",
                Content = g.Key,
                Importance = Math.Min(1.0f, g.Count() / 10f),
                SourceMemoryId = ""
            })
            .ToArray();

        return Task.FromResult(keywords);
    }

    /// <summary>
    /// Averages four components: count / 10 capped at 1, mean Importance as its integer value / 4,
    /// mean relevance, and distinct types / 5 capped at 1. Example: five memories, mean importance
    /// value 2, mean relevance 0.7, two types gives (0.5 + 0.5 + 0.7 + 0.4) / 4 = 0.525.
    /// </summary>
    private float CalculateContextQuality(MemoryResult[] memories, string contextText)
    {
        if (memories.Length == 0)
        {
            return 0f;
        }

        var qualityScores = new List<float>();

        // 记忆数量质量
        var memoryCountScore = Math.Min(1.0f, memories.Length / 10f);
        qualityScores.Add(memoryCountScore);

        // 平均重要性质量
        var avgImportance = memories.Average(m => (int)m.Memory.Importance / 4f);
        qualityScores.Add(avgImportance);

        // 平均相关性质量
        var avgRelevance = memories.Average(m => m.RelevanceScore);
        qualityScores.Add(avgRelevance);

        // 多样性质量 - 基于记忆类型的多样性
        var uniqueTypes = memories.Select(m => m.Memory.Type).Distinct().Count();
        var diversityScore = Math.Min(1.0f, uniqueTypes / 5f);
        qualityScores.Add(diversityScore);

        // 计算综合质量评分
        return qualityScores.Average();
    }

    /// <summary>
    /// Counts characters in the CJK Unified Ideographs block at 1.5 each, plus whitespace-separated
    /// tokens made only of letters. char.IsLetter is true for ideographs, so "你好 world" counts 2 ×
    /// 1.5 = 3 plus 2 words, giving 5; the cast then truncates fractional totals.
    /// </summary>
    private int EstimateTokenCount(string text)
    {
        // 简单的token估算（实际应用中应该使用与模型匹配的tokenizer）
        // 对于中文，1个字符约等于1.5个token
        // 对于英文，1个单词约等于1个token
        var chineseCharCount = text.Count(c => c >= 0x4E00 && c <= 0x9FFF);
        var englishWordCount = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Count(word => word.All(char.IsLetter));
        
        return (int)(chineseCharCount * 1.5 + englishWordCount);
    }

    #endregion
}
