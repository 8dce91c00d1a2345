/*
 * Coordinates a row store and a vector store, with an embedding generator, relevance scorer,
 * expiration service and result cache around them. Writes fill in a missing embedding and
 * expiration time, save the row first and then the vector under the row's id. Updates and deletes
 * follow the same row-then-vector order and stop before the vector step when the row step fails.
 * Keyword retrievals are cached, and identical concurrent ones share one running task through a
 * dictionary. Similarity retrieval searches vectors, loads the matching rows in one batch, and
 * falls back to a keyword query when none of the hits map to a row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using WslContainerd.Logging.Abstractions;
using Sydario.Memory.Cache;
using Sydario.Memory.Configuration;
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Sydario.Memory.Services;
using Sydario.Memory.Storage;

namespace Sydario.Memory.Core;

/// <summary>
/// 记忆管理器实现
/// </summary>
public class MemoryManager : IMemoryManager
{
    #region Private Fields

    /// <summary>
    /// The id this store returns becomes the key of the matching vector entry, so every vector
    /// write and delete in this class uses the row id.
    /// </summary>
    private readonly IMemoryStorage _storage;
    private readonly IMemoryVectorStorage _vectorStorage;
    private readonly IMemoryEmbeddingGenerator _embeddingGenerator;
    private readonly IMemoryProcessor _processor;
    private readonly IMemoryRelevanceScorer _relevanceScorer;
    private readonly DynamicExpirationService _expirationService;
    private readonly IMemoryCache _cache;
    private readonly IWslContainerdLogger _logger;
    private readonly MemorySystemOptions _options;
    private readonly MemoryDatabaseInitializer _databaseInitializer;
    /// <summary>
    /// Static, so every MemoryManager instance in the process shares it: once one instance sets it,
    /// EnsureDatabaseInitializedAsync returns at once for all of them.
    /// </summary>
    private static bool _isInitialized = false;
    private static readonly object _initLock = new object();
    /// <summary>
    /// Maps a keyword cache key to its running retrieval task, so identical keyword queries that
    /// arrive together await one storage query and one scoring pass instead of each running their
    /// own.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<MemoryResult[]>> _inflightKeywordRetrievals = new();

    #endregion

    #region Constructor

    /// <summary>
    /// 初始化记忆管理器
    /// </summary>
    public MemoryManager(
        IMemoryStorage storage,
        IMemoryVectorStorage vectorStorage,
        IMemoryEmbeddingGenerator embeddingGenerator,
        IMemoryProcessor processor,
        IMemoryRelevanceScorer relevanceScorer,
        DynamicExpirationService expirationService,
        IMemoryCache cache,
        IWslContainerdLogger logger,
        IOptions<MemorySystemOptions> options,
        MemoryDatabaseInitializer databaseInitializer)
    {
        // Every dependency is required, and a null one throws ArgumentNullException naming that
        // parameter.
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _vectorStorage = vectorStorage ?? throw new ArgumentNullException(nameof(vectorStorage));
        _embeddingGenerator = embeddingGenerator ?? throw new ArgumentNullException(nameof(embeddingGenerator));
        _processor = processor ?? throw new ArgumentNullException(nameof(processor));
        _relevanceScorer = relevanceScorer ?? throw new ArgumentNullException(nameof(relevanceScorer));
        _expirationService = expirationService ?? throw new ArgumentNullException(nameof(expirationService));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The null-conditional access means both a null options wrapper and a null Value end in
        // the same ArgumentNullException.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _databaseInitializer = databaseInitializer ?? throw new ArgumentNullException(nameof(databaseInitializer));
    }

    /// <summary>
    /// Lazily runs the database initializer. StoreMemoryAsync, RetrieveMemoriesAsync and
    /// DeleteMemoryAsync await it before touching storage.
    /// </summary>
    private async Task EnsureDatabaseInitializedAsync()
    {
        // Fast path without taking the lock, for every call after the first attempt has finished.
        if (_isInitialized) return;

        // The lock only wraps the re-check, because C# does not allow an await inside a lock
        // statement, and the initializer call below must be awaited.
        lock (_initLock)
        {
            if (_isInitialized) return;
        }

        try
        {
            _logger.LogInformation("开始初始化记忆系统数据库...");
            var initSuccess = await _databaseInitializer.InitializeAsync();
            
            if (initSuccess)
            {
                // On success the flag is set so later calls skip initialization.
                _isInitialized = true;
                _logger.LogInformation("记忆系统数据库初始化完成");
            }
            else
            {
                _logger.LogWarning("记忆系统数据库初始化失败，将使用内存模式");
                // A false result still sets the flag, so a failed setup is not retried and callers
                // go on against the stores as they are.
                _isInitialized = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆系统数据库初始化异常");
            // An exception is logged and also sets the flag, so initialization never throws to the
            // caller and is not attempted again.
            _isInitialized = true;
        }
    }

    #endregion

    #region Memory Storage Methods

    /// <inheritdoc/>
    public async Task<string> StoreMemoryAsync(MemoryItem memory, CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs before any write so the first store in the process triggers database setup.
            await EnsureDatabaseInitializedAsync();
            
            _logger.LogInformation("开始存储记忆: {0}, 类型: {1}, 重要性: {2}",
                memory.Id, memory.Type, memory.Importance);

            // 1. 生成向量嵌入（如果未提供）
            if (memory.Embedding == null || memory.Embedding.Length == 0)
            {
                // Only generated when the embedding is missing or empty; a caller-supplied
                // embedding is stored unchanged, and the memory object itself is modified.
                memory.Embedding = await _embeddingGenerator.GenerateEmbeddingAsync(memory.Content, cancellationToken);
                _logger.LogDebug("生成向量嵌入完成: {0}, 维度: {1}", memory.Id, memory.Embedding.Length);
            }

            // 2. 计算动态过期时间（如果未提供）
            if (!memory.ExpirationTime.HasValue)
            {
                // Likewise computed only when no expiration time is set, so an explicit time from
                // the caller always wins.
                memory.ExpirationTime = await _expirationService.CalculateDynamicExpirationAsync(memory, cancellationToken);
                _logger.LogDebug("计算动态过期时间完成: {0}, 过期时间: {1}", memory.Id, memory.ExpirationTime);
            }

            // 3. 尝试存储到PostgreSQL
            string? memoryId = null;
            try
            {
                // The row is written first; memoryId stays null until this returns, which is what
                // lets the catch filter below tell a vector failure from a row failure.
                memoryId = await _storage.StoreAsync(memory, cancellationToken);
                
                // 4. 存储向量到Milvus
                var metadata = new Dictionary<string, object>
                {
                    ["user_id"] = memory.UserId,
                    ["memory_type"] = (int)memory.Type,
                    ["importance"] = (int)memory.Importance,
                    ["created_at"] = memory.CreatedAt,
                    ["text"] = memory.Content
                };

                // The vector is keyed by the row id and carries a copy of user, type, importance,
                // creation time and content as metadata.
                await _vectorStorage.StoreVectorAsync(memoryId, memory.Embedding, metadata, cancellationToken);

                _logger.LogInformation("记忆存储成功: {0}", memoryId);
                return memoryId;
            }
            catch (Exception dbEx) when (memoryId != null)
            {
                _logger.LogWarning("向量存储失败，记忆行已保存: {0}, {1}", memoryId, dbEx.Message);
                // If only the vector write throws, the caller still gets the real row id; the keyword
                // fallback in GetRelevantMemoriesAsync may add the missing vector later. A row storage
                // failure propagates to the caller.
                return memoryId!;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆存储失败: {0}", memory.Id);
            // A bare throw rethrows the original exception with its stack trace after logging.
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<MemoryResult[]> RetrieveMemoriesAsync(MemoryQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureDatabaseInitializedAsync();
            
            _logger.LogDebug("开始检索记忆，用户: {0}, 最大结果: {1}", query.UserId, query.MaxResults);

            // 关键词查询结果缓存 + in-flight 去重
            var hasKeyword = !string.IsNullOrEmpty(query.Keyword);
            // With user "u1", keyword "tea", MaxResults 5 and sort CreatedAt Descending the key is
            // "mm:kw:u1:tea:5:CreatedAt:Descending". Queries that differ in any of these five
            // values use separate cache entries and separate in-flight tasks.
            var cacheKey = hasKeyword
                ? $"mm:kw:{query.UserId}:{query.Keyword}:{query.MaxResults}:{query.SortField}:{query.SortDirection}"
                : string.Empty;
            if (hasKeyword)
            {
                // UseCache left null counts as enabled; only an explicit false skips the cache
                // read.
                if (query.UseCache == null || query.UseCache.Value)
                {
                    var cached = await _cache.GetAsync<MemoryResult[]>(cacheKey, cancellationToken);
                    if (cached != null)
                    {
                        _logger.LogDebug("MemoryManager 检索命中缓存: {0}", cacheKey);
                        return cached;
                    }
                }
                // The first caller adds the task and later identical callers get the same one. The
                // shared task runs with the cancellation token of the caller that created it.
                var inflight = _inflightKeywordRetrievals.GetOrAdd(cacheKey, _ =>
                    RetrieveMemoriesCoreAsync(query, cacheKey, cancellationToken));
                try
                {
                    // A failure inside the shared task reaches every awaiter and then the outer
                    // catch, which logs and rethrows; the non-keyword path below instead returns
                    // an empty array on storage failure.
                    var result = await inflight;
                    return result;
                }
                finally
                {
                    // Each awaiter removes the key when done, so an entry lives only while its
                    // task runs; the next identical call either hits the cache or starts a new
                    // query.
                    _inflightKeywordRetrievals.TryRemove(cacheKey, out _);
                }
            }
            
            // 尝试从PostgreSQL查询
            try
            {
                // 1. 从PostgreSQL查询记忆
                var memories = await _storage.QueryAsync(query, cancellationToken);
                
                // Without a keyword there is no scoring and no caching: an empty query returns an
                // empty array, and otherwise each row is wrapped in storage order with every score
                // set to 1.0.
                if (memories.Length == 0)
                {
                    _logger.LogDebug("未找到匹配的记忆，用户: {0}", query.UserId);
                    return Array.Empty<MemoryResult>();
                }

                // 2. 返回基础结果
                var basicResults = memories.Select(memory => new MemoryResult
                {
                    Memory = memory,
                    RelevanceScore = 1.0f,
                    SemanticSimilarity = 1.0f,
                    TimeDecayScore = 1.0f,
                    AccessFrequencyScore = 1.0f,
                    ImportanceScore = 1.0f,
                    CompositeScore = 1.0f,
                    MatchReason = "基础匹配"
                }).ToArray();

                _logger.LogInformation("记忆检索完成，用户: {0}, 结果数量: {1}",
                    query.UserId, basicResults.Length);

                return basicResults;
            }
            catch (Exception dbEx)
            {
                // A storage failure on this path is logged as a warning and turns into an empty
                // result rather than an exception.
                _logger.LogWarning("数据库检索失败，使用内存模式: {0}", dbEx.Message);
                return Array.Empty<MemoryResult>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆检索失败，用户: {0}", query.UserId);
            throw;
        }
    }

    /// <summary>
    /// Factory for the in-flight dictionary. It is only reached when Keyword is non-empty, which
    /// backs the null-forgiving use of query.Keyword below.
    /// </summary>
    private async Task<MemoryResult[]> RetrieveMemoriesCoreAsync(MemoryQuery query, string cacheKey, CancellationToken cancellationToken)
    {
        var memories = await _storage.QueryAsync(query, cancellationToken);
        if (memories.Length == 0)
        {
            // Empty results return before the cache write, so a keyword with no matches queries
            // storage again on the next call.
            return Array.Empty<MemoryResult>();
        }

        var results = await CalculateRelevanceScoresAsync(memories, query.Keyword!, cancellationToken);
        // Same rule as the read side: only UseCache explicitly false skips the write.
        if (query.UseCache == null || query.UseCache.Value)
        {
            var ttl = _options.Retrieval.ResultCacheTtl;
            // An override of 30 gives a 30-second TTL; null, 0 or a negative value keeps the
            // configured Retrieval.ResultCacheTtl.
            if (query.OverrideResultCacheTtlSeconds.HasValue && query.OverrideResultCacheTtlSeconds.Value > 0)
            {
                ttl = TimeSpan.FromSeconds(query.OverrideResultCacheTtlSeconds.Value);
            }
            await _cache.SetAsync(cacheKey, results, ttl, cancellationToken);
        }
        _logger.LogInformation("MemoryManager 关键词检索完成并缓存: {0}, 数量: {1}", cacheKey, results.Length);
        return results;
    }

    /// <inheritdoc/>
    public async Task<bool> UpdateMemoryAsync(string memoryId, MemoryItem updatedMemory, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始更新记忆: {0}", memoryId);

            // 1. 检查记忆是否存在
            var existingMemory = await _storage.GetAsync(memoryId, cancellationToken);
            // A missing row returns false before any embedding work or write.
            if (existingMemory == null)
            {
                _logger.LogWarning("记忆不存在，无法更新: {0}", memoryId);
                return false;
            }

            // 2. 如果内容发生变化，重新生成向量嵌入
            if (existingMemory.Content != updatedMemory.Content)
            {
                // String != is an ordinal comparison, so any change in content, even whitespace,
                // regenerates the embedding.
                updatedMemory.Embedding = await _embeddingGenerator.GenerateEmbeddingAsync(
                    updatedMemory.Content, cancellationToken);
                _logger.LogDebug("重新生成向量嵌入: {0}", memoryId);
            }
            else
            {
                // 保留原有的向量嵌入
                updatedMemory.Embedding = existingMemory.Embedding;
            }

            // 3. 更新PostgreSQL存储
            var postgresSuccess = await _storage.UpdateAsync(updatedMemory, cancellationToken);
            // A failed row update returns false before the vector store is touched, leaving the
            // old vector in place.
            if (!postgresSuccess)
            {
                _logger.LogWarning("PostgreSQL更新失败: {0}", memoryId);
                return false;
            }

            // 4. 更新Milvus向量存储
            if (updatedMemory.Embedding != null)
            {
                var metadata = new Dictionary<string, object>
                {
                    ["user_id"] = updatedMemory.UserId,
                    ["memory_type"] = (int)updatedMemory.Type,
                    ["importance"] = (int)updatedMemory.Importance,
                    ["created_at"] = updatedMemory.CreatedAt,
                    ["text"] = updatedMemory.Content
                };

                // Keyed by the memoryId argument, with metadata taken from the updated memory so
                // the vector entry mirrors the new row.
                await _vectorStorage.StoreVectorAsync(memoryId, updatedMemory.Embedding, metadata, cancellationToken);
            }

            _logger.LogInformation("记忆更新成功: {0}", memoryId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆更新失败: {0}", memoryId);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteMemoryAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureDatabaseInitializedAsync();

            _logger.LogInformation("开始删除记忆: {0}", memoryId);

            // 1. 从PostgreSQL删除记忆
            var postgresSuccess = await _storage.DeleteAsync(memoryId, cancellationToken);
            // The vector is deleted only after the row delete reports success; on false the vector
            // entry is left as it was.
            if (!postgresSuccess)
            {
                _logger.LogWarning("PostgreSQL删除失败: {0}", memoryId);
                return false;
            }

            // 2. 从Milvus删除向量
            await _vectorStorage.DeleteVectorAsync(memoryId, cancellationToken);

            _logger.LogInformation("记忆删除成功: {0}", memoryId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆删除失败: {0}", memoryId);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<MemoryItem?> GetMemoryAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("获取记忆详情: {0}", memoryId);

            // 获取记忆
            var memory = await _storage.GetAsync(memoryId, cancellationToken);
            // A null from storage is returned as is, with no access update.
            if (memory != null)
            {
                // 更新访问信息
                await _storage.UpdateAccessInfoAsync(memoryId, cancellationToken);
                // The stored access info is updated first, then the in-memory object, so the
                // returned item also shows this access.
                memory.UpdateAccessInfo();
            }

            return memory;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取记忆详情失败: {0}", memoryId);
            throw;
        }
    }

    #endregion

    #region Memory Context Methods

    /// <inheritdoc/>
    public async Task<MemoryContext> GetMemoryContextAsync(string userId, string sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始构建记忆上下文，用户: {0}, 会话: {1}", userId, sessionId);

            // 1. 获取相关记忆
            var query = new MemoryQuery
            {
                UserId = userId,
                SessionId = sessionId,
                MaxResults = _options.Retrieval.DefaultMaxResults,
                IncludeExpired = false
            };

            // Rows are filtered by user and session, exclude expired ones, and are capped by
            // Retrieval.DefaultMaxResults; no relevance scoring happens here, and every wrapped
            // result gets a fixed 1.0 score.
            var memories = await _storage.QueryAsync(query, cancellationToken);

            // 2. 构建上下文
            var context = new MemoryContext
            {
                UserId = userId,
                SessionId = sessionId,
                RelevantMemories = memories.Select(m => new MemoryResult
                {
                    Memory = m,
                    RelevanceScore = 1.0f,
                    MatchReason = "会话记忆"
                }).ToArray(),
                ContextText = BuildContextText(memories),
                ContextLength = 0, // 稍后计算
                BuiltAt = DateTime.UtcNow,
                IsSuccess = true
            };

            // Filled in after construction because it needs the finished ContextText; the
            // initializer sets it to 0 only as a placeholder.
            context.ContextLength = context.ContextText.Length;
            context.EstimatedTokenCount = EstimateTokenCount(context.ContextText);

            _logger.LogInformation("记忆上下文构建完成，用户: {0}, 记忆数量: {1}, 上下文长度: {2}",
                userId, context.RelevantMemories.Length, context.ContextLength);

            return context;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆上下文构建失败，用户: {0}", userId);
            // Failures are not thrown: the caller gets a context with IsSuccess false and the
            // exception message, and no memories or text.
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

    /// <inheritdoc/>
    public async Task<MemorySummary> GetMemorySummaryAsync(string userId, string[] memoryIds, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始生成记忆摘要，用户: {0}, 记忆数量: {1}", userId, memoryIds.Length);

            // 1. 获取记忆
            var memories = new List<MemoryItem>();
            var totalLength = 0;

            // Ids that return no row come back as null entries and are skipped, so totalLength
            // sums only the contents actually found.
            var batchMemories = await _storage.GetBatchAsync(memoryIds, cancellationToken);
            foreach (var memory in batchMemories)
            {
                if (memory != null)
                {
                    memories.Add(memory);
                    totalLength += memory.Content.Length;
                }
            }

            // When nothing was found the processor is not called and a placeholder summary with
            // ratio 1.0 is returned.
            if (memories.Count == 0)
            {
                return new MemorySummary
                {
                    UserId = userId,
                    MemoryIds = memoryIds,
                    SummaryContent = "无可用记忆内容",
                    OriginalLength = 0,
                    SummaryLength = 0,
                    CompressionRatio = 1.0f
                };
            }

            // 2. 合并记忆内容
            var combinedContent = string.Join("\n\n", memories.Select(m => m.Content));

            // 3. 生成摘要
            var summaryOptions = new SummaryOptions
            {
                Type = SummaryType.Content,
                MaxLength = _options.Processing.SummaryMaxLength
            };

            // Summary and key-information extraction run one after the other over the same text,
            // in which each memory's content is separated by a blank line.
            var summaryContent = await _processor.GenerateSummaryAsync(combinedContent, summaryOptions, cancellationToken);

            // 4. 提取关键信息
            var keyInformation = await _processor.ExtractKeyInformationAsync(combinedContent, cancellationToken);

            // 5. 构建摘要结果
            var summary = new MemorySummary
            {
                UserId = userId,
                MemoryIds = memoryIds,
                SummaryContent = summaryContent,
                KeyInformation = keyInformation,
                Type = SummaryType.Content,
                CompressionRatio = (float)summaryContent.Length / (float)totalLength,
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

    #endregion

    #region Memory Retrieval Methods

    /// <inheritdoc/>
    public async Task<MemoryRelevance[]> GetRelevantMemoriesAsync(string userId, string query, int maxCount = 10, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始获取相关记忆，用户: {0}, 查询: {1}, 最大数量: {2}", userId, query, maxCount);

            // 1. 生成查询向量
            var queryEmbedding = await _embeddingGenerator.GenerateEmbeddingAsync(query, cancellationToken);

            // 2. 在Milvus中搜索相似记忆
            var vectorResults = await _vectorStorage.SearchSimilarAsync(
                queryEmbedding,
                userId,
                maxCount,
                _options.Retrieval.SimilarityThreshold,
                cancellationToken);

            // No vector hits returns an empty array directly; the keyword fallback below only runs
            // when there are hits but none of them map to a row of this user.
            if (vectorResults.Length == 0)
            {
                _logger.LogDebug("向量搜索无结果，用户: {0}", userId);
                return Array.Empty<MemoryRelevance>();
            }

            // 3. 从PostgreSQL批量获取记忆详情
            var memoryIds = vectorResults
                .Select(r => r.MemoryId?.Trim())
                .Where(id => !string.IsNullOrEmpty(id))
                .ToArray();
            // Empty or whitespace-only ids from the search are dropped first, so the batch lookup
            // only sees usable ids.
            var memories = new List<MemoryItem>();

            if (memoryIds.Length > 0)
            {
                // 记录向量检索返回的有效ID集合
                var sample = memoryIds.Take(2).ToArray();
                _logger.LogInformation("PG 批量查询 memory_id 列表: {0} 个，样本: {1}", memoryIds.Length, string.Join(", ", sample));
                var pgMemories = await _storage.GetBatchAsync(memoryIds, cancellationToken);
                // The vector collection holds no user field, so rows of other users are dropped here;
                // each memory takes its stored vector from the search for the relevance scoring.
                memories.AddRange(pgMemories.Where(m => m != null && m.UserId == userId));
                foreach (var memory in memories)
                    memory.Embedding ??= vectorResults.FirstOrDefault(r => r.MemoryId == memory.Id)?.Metadata.GetValueOrDefault("vector") as float[];
                var foundCount = memories.Count;
                // Counts ids not found in storage together with rows dropped for another user: 5
                // ids, 3 rows returned, 1 of them foreign gives found 2 and missing 3.
                var missingCount = memoryIds.Length - foundCount;
                if (missingCount > 0)
                {
                    _logger.LogWarning("批量查询完成，找到 {0} 个，缺失 {1} 个记忆", foundCount, missingCount);
                }
            }

            // 3.3 回退：当向量结果有效但未映射到任何PG记忆时，尝试关键词直查PostgreSQL
            if (memories.Count == 0)
            {
                _logger.LogWarning("向量检索有效记忆为0，触发PostgreSQL文本回退");
                // Counts each time the text fallback is taken.
                Monitoring.MetricsRecorder.IncPgFallback();
                // Plain keyword query for this user, capped at maxCount, with no vector
                // involvement.
                var fallbackQuery = new MemoryQuery
                {
                    UserId = userId,
                    Keyword = query,
                    MaxResults = maxCount
                };
                var fallbackMemories = await _storage.QueryAsync(fallbackQuery, cancellationToken);
                if (fallbackMemories != null && fallbackMemories.Length > 0)
                {
                    // Fallback hits get a fixed relevance of 0.30 and zero for every component
                    // score, so they carry no ranking among themselves beyond storage order.
                    var fallbackResults = fallbackMemories
                        .Select(m => new MemoryRelevance
                        {
                            MemoryId = m.Id,
                            RelevanceScore = 0.30f,
                            SemanticSimilarity = 0f,
                            TimeDecayScore = 0f,
                            AccessFrequencyScore = 0f,
                            ImportanceScore = 0f
                        })
                        .Take(maxCount)
                        .ToArray();
                    _logger.LogInformation("PostgreSQL 文本回退命中: {0}", fallbackResults.Length);

                    // 自愈：异步将回退命中的记忆补写向量，避免下次仍然回退
                    try
                    {
                        // At most five memories are repaired per fallback, even when more rows
                        // matched.
                        var toRepair = fallbackMemories.Take(5).ToArray(); // 节流：仅修复小批量
                        // Fire-and-forget: the results return without waiting for the repair. Each
                        // memory reuses its own embedding or generates one, and a failure on one
                        // is logged at debug level while the loop moves on to the next. The
                        // request's token is passed in, so cancelling the request also stops the
                        // repair.
                        _ = Task.Run(async () =>
                        {
                            foreach (var mem in toRepair)
                            {
                                try
                                {
                                    var emb = mem.Embedding;
                                    if (emb == null || emb.Length == 0)
                                    {
                                        emb = await _embeddingGenerator.GenerateEmbeddingAsync(mem.Content, cancellationToken);
                                    }
                                    var meta = new Dictionary<string, object>
                                    {
                                        ["user_id"] = mem.UserId,
                                        ["memory_type"] = (int)mem.Type,
                                        ["importance"] = (int)mem.Importance,
                                        ["created_at"] = mem.CreatedAt,
                                        ["text"] = mem.Content
                                    };
                                    await _vectorStorage.StoreVectorAsync(mem.Id, emb, meta, cancellationToken);
                                }
                                catch (Exception repairEx)
                                {
                                    _logger.LogDebug("回退自愈补写失败: {0}", repairEx.Message);
                                }
                            }
                        }, cancellationToken);
                    }
                    catch { }

                    // Only non-empty fallback hits return here; an empty fallback falls through to
                    // the scorer with no memories.
                    return fallbackResults;
                }
            }

            // 4. 计算相关性分数（统一委派给相关性评分器）
            var relevanceResults = await _relevanceScorer.CalculateRelevanceScoresAsync(
                memories.ToArray(), query, _options.Retrieval.RelevanceWeights, cancellationToken);

            _logger.LogInformation("相关记忆获取完成，用户: {0}, 结果数量: {1}", userId, relevanceResults.Length);

            return relevanceResults;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "相关记忆获取失败，用户: {0}", userId);
            throw;
        }
    }

    #endregion

    #region Memory Management Methods

    /// <inheritdoc/>
    public async Task<string[]> StoreMemoriesAsync(MemoryItem[] memories, CancellationToken cancellationToken = default)
    {
        // Null or empty input returns an empty array without logging or touching storage.
        if (memories == null || memories.Length == 0)
        {
            return Array.Empty<string>();
        }

        try
        {
            _logger.LogInformation("开始批量存储记忆，数量: {0}", memories.Length);

            var storedIds = new List<string>();
            
            // 并行处理记忆存储
            var tasks = memories.Select(async memory =>
            {
                // All items run concurrently, each through StoreMemoryAsync, so every one gets
                // initialization, embedding and expiration handling on its own.
                var id = await StoreMemoryAsync(memory, cancellationToken);
                // List<T> is not thread-safe, and the concurrent continuations would otherwise
                // race on Add.
                lock (storedIds)
                {
                    storedIds.Add(id);
                }
            });

            // If any store throws, WhenAll rethrows after all tasks finish; memories already
            // stored stay stored.
            await Task.WhenAll(tasks);

            _logger.LogInformation("批量存储记忆完成，数量: {0}", storedIds.Count);

            // Ids are in completion order, not input order, so position i need not match
            // memories[i].
            return storedIds.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量存储记忆失败，数量: {0}", memories.Length);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<int> CleanupExpiredMemoriesAsync(string? userId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始清理过期记忆，用户: {0}", userId ?? "全部");

            // 1. 获取过期记忆
            var expiredMemories = await _storage.GetExpiredMemoriesAsync(userId, cancellationToken);
            
            if (expiredMemories.Length == 0)
            {
                _logger.LogDebug("没有过期记忆需要清理");
                return 0;
            }

            // 2. 删除过期记忆
            var memoryIds = expiredMemories.Select(m => m.Id).ToArray();
            // The count comes from storage and may differ from the number of ids; the vector
            // deletion after it still targets every expired id.
            var deletedCount = await _storage.DeleteExpiredMemoriesAsync(memoryIds, cancellationToken);

            // 3. 删除对应的向量
            await _vectorStorage.DeleteVectorsBatchAsync(memoryIds, cancellationToken);

            _logger.LogInformation("过期记忆清理完成，删除数量: {0}", deletedCount);

            return deletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "过期记忆清理失败，用户: {0}", userId ?? "全部");
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<MemoryStatistics> GetMemoryStatisticsAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("获取记忆统计信息，用户: {0}", userId);

            // Pure pass-through to the row store; this class adds only logging and the rethrow.
            var statistics = await _storage.GetStatisticsAsync(userId, cancellationToken);

            _logger.LogDebug("记忆统计信息获取完成，用户: {0}, 总数量: {1}", userId, statistics.TotalMemories);

            return statistics;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆统计信息获取失败，用户: {0}", userId);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<MemoryItem[]> QueryByTurnIdAsync(string userId, string turnId, int limit = 10, CancellationToken cancellationToken = default)
    {
        // Returns the turn's memories oldest first and excludes expired ones. This method has no
        // try/catch and does not await database initialization.
        var query = new MemoryQuery
        {
            UserId = userId,
            TurnId = turnId,
            MaxResults = limit,
            IncludeExpired = false,
            SortField = MemorySortField.CreatedAt,
            SortDirection = SortDirection.Ascending
        };

        // The array from storage is returned directly, without wrapping or scoring.
        var memories = await _storage.QueryAsync(query, cancellationToken);
        return memories;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// 计算相关性分数
    /// </summary>
    private async Task<MemoryResult[]> CalculateRelevanceScoresAsync(MemoryItem[] memories, string query, CancellationToken cancellationToken)
    {
        // Uses the same configured weights as GetRelevantMemoriesAsync, so keyword retrieval and
        // similarity retrieval rank with one scheme.
        var relevanceResults = await _relevanceScorer.CalculateRelevanceScoresAsync(memories, query, _options.Retrieval.RelevanceWeights, cancellationToken);
        
        // Each score is joined back to its memory by id; a score whose id matches no input memory
        // gets an empty MemoryItem. CompositeScore just copies RelevanceScore.
        return relevanceResults.Select(relevance => new MemoryResult
        {
            Memory = memories.FirstOrDefault(m => m.Id == relevance.MemoryId) ?? new MemoryItem(),
            RelevanceScore = relevance.RelevanceScore,
            SemanticSimilarity = relevance.SemanticSimilarity,
            TimeDecayScore = relevance.TimeDecayScore,
            AccessFrequencyScore = relevance.AccessFrequencyScore,
            ImportanceScore = relevance.ImportanceScore,
            CompositeScore = relevance.RelevanceScore, // 使用相关性分数作为综合分数
            MatchReason = relevance.MatchReason
        }).ToArray();
    }

    /// <summary>
    /// 获取默认过期时间
    /// </summary>
    private TimeSpan GetDefaultExpirationTime(MemoryType type)
    {
        // Any type not listed, including future enum values, falls back to the long-term duration.
        return type switch
        {
            MemoryType.ShortTerm => _options.Expiration.ShortTermMemory,
            MemoryType.LongTerm => _options.Expiration.LongTermMemory,
            MemoryType.Episodic => _options.Expiration.EpisodicMemory,
            MemoryType.Semantic => _options.Expiration.SemanticMemory,
            MemoryType.Procedural => _options.Expiration.ProceduralMemory,
            _ => _options.Expiration.LongTermMemory
        };
    }

    /// <summary>
    /// 构建上下文文本
    /// </summary>
    private string BuildContextText(MemoryItem[] memories)
    {
        // No memories gives an empty string, so ContextLength and the token estimate both come out
        // 0.
        if (memories.Length == 0) return string.Empty;

        var contextParts = new List<string>();

        // 按重要性和时间排序
        var sortedMemories = memories
            .OrderByDescending(m => m.Importance)
            .ThenByDescending(m => m.CreatedAt);

        foreach (var memory in sortedMemories)
        {
            // An episodic memory "met at the park" with tags a and b renders as "[Episodic] met at
            // the park (标签: a, b)". Entries are ordered by importance, then newest first, and
            // separated by blank lines.
            var memoryText = $"[{memory.Type}] {memory.Content}";
            if (memory.Tags.Length > 0)
            {
                memoryText += $" (标签: {string.Join(", ", memory.Tags)})";
            }
            contextParts.Add(memoryText);
        }

        return string.Join("\n\n", contextParts);
    }

    /// <summary>
    /// 执行记忆清理
    /// </summary>
    public async Task<CleanupResult> PerformCleanupAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始执行记忆清理: {0}", userId);

            // Delegates the whole cleanup to the expiration service. CleanupExpiredMemoriesAsync
            // is the separate path that deletes rows and vectors through the stores directly.
            var cleanupResult = await _expirationService.PerformCleanupAsync(userId, cancellationToken);

            _logger.LogInformation("记忆清理完成: {0}, 过期: {1}, 更新: {2}",
                userId, cleanupResult.ExpiredCount, cleanupResult.UpdatedCount);

            return cleanupResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆清理失败: {0}", userId);
            throw;
        }
    }

    /// <summary>
    /// 估算令牌数量
    /// </summary>
    private int EstimateTokenCount(string text)
    {
        // 简单的令牌估算：中文字符按1.5个令牌计算，英文单词按1个令牌计算
        var chineseChars = text.Count(c => c >= 0x4E00 && c <= 0x9FFF);
        // Counts whitespace-separated words made only of letters. char.IsLetter is also true for
        // CJK ideographs, so a run of Chinese characters without spaces counts as one word as
        // well. A word with punctuation, such as "it's", does not count.
        var englishWords = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Count(word => word.All(char.IsLetter));
        // "hello world" gives 0 + 2 = 2. "你好 world" gives 2 × 1.5 + 2 = 5. Three CJK characters
        // alone give 4.5 + 1, which the cast truncates to 5.
        return (int)(chineseChars * 1.5 + englishWords);
    }

    #endregion
}
