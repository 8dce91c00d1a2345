/*
 * Stores and retrieves memory embeddings in a Milvus collection named in configuration, and keeps
 * an in-process vector index as a backup. Writes go through InsertVectorsAsync with a fixed set of
 * scalar fields taken from the caller's metadata. Single writes also load the collection and
 * mirror the vector into the local index. Lookups by ID in GetVectorAsync and ExistsAsync go
 * through SearchByMemoryIdAsync, which runs a filtered search with a zero query vector.
 * SearchSimilarAsync runs a readiness check and cleanup once, guarded by static state shared by
 * every instance, then searches, retries, falls back to the local index, drops 32-character hex
 * IDs and schedules throttled background cleanup when it sees them. Every public async method
 * catches its exceptions, logs them and returns false, null, zero or an empty array instead of
 * throwing.
 */
using WslContainerd.Logging.Abstractions;
using WslContainerd.Milvus;
using Microsoft.Extensions.Options;
using Sydario.Memory.Configuration;

namespace Sydario.Memory.Storage;

/// <summary>
/// Milvus向量存储实现
/// 基于WslContainerd.Milvus库，提供向量存储和检索功能
/// </summary>
public class MemoryMilvusStorage : IMemoryVectorStorage
{
    /// <summary>
    /// Every Milvus call in this class targets the collection named by
    /// _options.Storage.Milvus.CollectionName.
    /// </summary>
    private readonly IMilvusService _milvusService;
    private readonly IWslContainerdLogger _logger;
    private readonly MemorySystemOptions _options;
    // 启动期仅执行一次Milvus旧数据清理
    private static volatile bool _cleanupDone = false;
    // 反应式清理节流
    private static DateTime _lastReactiveCleanupUtc = DateTime.MinValue;
    /// <summary>
    /// This field, _cleanupDone and _lastReactiveCleanupUtc are static, so they are shared by every
    /// instance in the process rather than reset per instance.
    /// </summary>
    private static readonly TimeSpan _reactiveCleanupMinInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// 初始化Milvus向量存储实例
    /// </summary>
    /// <param name="milvusService">Milvus服务实例</param>
    /// <param name="logger">日志记录器</param>
    /// <param name="options">记忆系统配置</param>
    public MemoryMilvusStorage(
        IMilvusService milvusService,
        IWslContainerdLogger logger,
        IOptions<MemorySystemOptions> options)
    {
        _milvusService = milvusService ?? throw new ArgumentNullException(nameof(milvusService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Value is read once here, so the collection name and other settings stay fixed for the
        // lifetime of this instance.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// 存储向量嵌入
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="embedding">向量嵌入</param>
    /// <param name="metadata">元数据</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>存储任务</returns>
    public async Task<bool> StoreVectorAsync(
        string memoryId, 
        float[] embedding, 
        Dictionary<string, object> metadata, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null embedding throws here, inside the try, and so ends in the catch below with a
            // false result.
            _logger.LogDebug("开始存储向量嵌入: {0}, 维度: {1}", memoryId, embedding.Length);
            
            // 拒绝非法ID，避免将B63E...这类32hex存入
            if (string.IsNullOrWhiteSpace(memoryId) || memoryId.Length != 36 || !memoryId.Contains('-'))
            {
                // The check above accepts any 36-character string containing at least one hyphen,
                // such as the 8-4-4-4-12 GUID form. Null, blank, or a 32-character hex string
                // without hyphens is rejected before Milvus is touched.
                _logger.LogWarning("拒绝写入非法memory_id（非UUID）: {0}", memoryId ?? "null");
                return false;
            }
            
            var formattedMemoryId = memoryId; // 直接使用原始ID格式
            
            // Missing metadata keys fall back to an empty user_id, memory_type 0, importance 0 and
            // the current UTC time. A null metadata dictionary throws and is caught below,
            // returning false.
            var insertData = new Dictionary<string, object>
            {
                ["memory_id"] = formattedMemoryId,
                ["embedding"] = embedding,
                ["user_id"] = metadata.GetValueOrDefault("user_id", ""),
                ["memory_type"] = metadata.GetValueOrDefault("memory_type", 0),
                ["importance"] = metadata.GetValueOrDefault("importance", 0),
                ["created_at"] = metadata.GetValueOrDefault("created_at", DateTime.UtcNow)
            };

            // The vector array and the row array are parallel, each with exactly one element, so
            // row 0 is paired with vector 0.
            var insertResult = await _milvusService.InsertVectorsAsync(
                _options.Storage.Milvus.CollectionName, 
                new[] { embedding }, 
                new[] { insertData });

            if (!insertResult)
            {
                _logger.LogWarning("Milvus 向量插入失败: {0}", formattedMemoryId);
                return false;
            }

            // 加载集合，便于后续检索可见性
            try
            {
                // The insert has already succeeded at this point, so a load failure is only logged
                // at debug level and does not turn the store into a failure.
                await _milvusService.LoadCollectionAsync(_options.Storage.Milvus.CollectionName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("LoadCollection 忽略错误: {0}", ex.Message);
            }

            // 同步内存兜底索引
            Tools.InMemoryVectorIndex.Add(memoryId, embedding);
            // The local index is updated only after Milvus accepted the insert.
            // StoreVectorsBatchAsync never calls Add, so vectors stored in batches are not
            // reachable through the local fallback in SearchSimilarAsync.
            _logger.LogInformation("向量嵌入存储成功: {0}", memoryId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "向量嵌入存储失败: {0}", memoryId);
            return false;
        }
    }

    /// <summary>
    /// 获取向量嵌入
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>向量嵌入，如果不存在返回null</returns>
    public async Task<float[]?> GetVectorAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始获取向量嵌入: {0}", memoryId);

            // SearchByMemoryIdAsync asks for at most one hit, so this array holds zero or one
            // metadata dictionary.
            var results = (await SearchByMemoryIdAsync(memoryId)).Select(r => r.Metadata).ToArray();
            
            if (results == null || results.Length == 0)
            {
                _logger.LogDebug("向量嵌入不存在: {0}", memoryId);
                return null;
            }

            var result = results[0];
            
            // A vector is returned only when the hit's metadata carries a "vector" entry whose
            // runtime type is float[]. A missing key or any other type logs a format warning and
            // yields null.
            if (result.ContainsKey("vector"))
            {
                var vectorData = result["vector"];
                if (vectorData is float[] floatArray)
                {
                    _logger.LogDebug("向量嵌入获取成功: {0}", memoryId);
                    return floatArray;
                }
            }
            
            _logger.LogWarning("向量嵌入数据格式错误: {0}", memoryId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "向量嵌入获取失败: {0}", memoryId);
            return null;
        }
    }

    /// <summary>
    /// 删除向量嵌入
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除任务</returns>
    public async Task<bool> DeleteVectorAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始删除向量嵌入: {0}", memoryId);

            // A false result from the service counts as a failed delete. Exceptions are caught
            // below, so DeleteVectorsBatchAsync can rely on this method never throwing.
            if (!await _milvusService.DeleteInCollectionByMemoryIdAsync(_options.Storage.Milvus.CollectionName, memoryId))
            {
                _logger.LogWarning("向量嵌入删除失败: {0}", memoryId);
                return false;
            }

            _logger.LogInformation("向量嵌入删除成功: {0}", memoryId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "向量嵌入删除失败: {0}", memoryId);
            return false;
        }
    }

    /// <summary>
    /// 相似性搜索
    /// </summary>
    /// <param name="queryEmbedding">查询向量</param>
    /// <param name="userId">用户ID</param>
    /// <param name="topK">返回数量</param>
    /// <param name="similarityThreshold">相似性阈值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>相似向量列表</returns>
    public async Task<VectorSearchResult[]> SearchSimilarAsync(
        float[] queryEmbedding, 
        string userId, 
        int topK = 10, 
        float similarityThreshold = 0.7f,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始相似性搜索，用户: {0}, TopK: {1}, 阈值: {2}", userId, topK, similarityThreshold);
            
            // 首检索前进行Milvus就绪校验
            if (!_cleanupDone)
            {
                try
                {
                    _logger.LogInformation("首轮检索前进行 Milvus 就绪校验（UUID 样本）");
                    // This block and the cleanup below run only while _cleanupDone is still false.
                    // The readiness result is only logged and never stops the search.
                    var ready = await _milvusService.EnsureUuidSampleReadyAsync(
                        _options.Storage.Milvus.CollectionName,
                        sampleTopK: 10,
                        logCallback: m => _logger.LogInformation(m));
                    _logger.LogInformation(ready ? "Milvus 就绪校验通过" : "Milvus 就绪校验未通过，后续检索将尝试同步清理");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Milvus 就绪校验异常: {0}", ex.Message);
                }
            }

            // 启动期/首检索前执行一次Collection级清理
            if (!_cleanupDone)
            {
                try
                {
                    _logger.LogInformation("首次检索前执行Milvus旧数据清理");
                    var cleanupOk = await _milvusService.CleanupOldDataAsync(m => _logger.LogInformation(m));
                    _logger.LogInformation("Milvus旧数据清理{0}", cleanupOk ? "完成" : "跳过/失败");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Milvus旧数据清理异常: {0}", ex.Message);
                }
                // The flag is set whatever the cleanup returned or threw, so later searches skip
                // both the readiness check and the startup cleanup.
                _cleanupDone = true;
            }

            var searchParams = new Dictionary<string, object>
            {
                ["query_vector"] = queryEmbedding,
                ["top_k"] = topK,
                ["similarity_threshold"] = similarityThreshold,
                ["filter"] = new Dictionary<string, object> { ["user_id"] = userId }
            };

            // 扩大检索上限，给后续清理/回退留余量
            int expandedTopK = Math.Max(topK, Math.Min(topK * 3, topK + 20));
            // 第一次检索（不带过滤）
            var searchResults = await _milvusService.SearchVectorsAsync(
                _options.Storage.Milvus.CollectionName,
                queryEmbedding,
                topK: expandedTopK,
                filter: null);

            // 如果首轮无结果：短暂延迟→强制加载→重试一次
            var results = searchResults;
            // The search above takes expandedTopK hits without a user filter. For topK 10 that is
            // max(10, min(30, 30)) = 30, for topK 50 it is max(50, min(150, 70)) = 70, and for
            // topK 0 it is 0. The extra room allows for hits dropped later as hex IDs. An empty or
            // null result gets one retry after a 150 ms wait and a forced collection load.
            if (results == null || results.Length == 0)
            {
                try
                {
                    // If the token is cancelled, the delay throws inside this inner try, so the
                    // retry is logged as failed and the method continues with the empty first
                    // result.
                    await Task.Delay(150, cancellationToken);
                    await _milvusService.LoadCollectionAsync(_options.Storage.Milvus.CollectionName);
                    var retry = await _milvusService.SearchVectorsAsync(
                        _options.Storage.Milvus.CollectionName, queryEmbedding, expandedTopK);
                    results = retry;
                    _logger.LogDebug("Milvus 搜索短重试完成");
                }
                catch (Exception rex)
                {
                    _logger.LogDebug("Milvus 搜索短重试失败: {0}", rex.Message);
                }
            }
            if (results == null || results.Length == 0)
            {
                // 兜底：本地向量余弦检索
                var local = Tools.InMemoryVectorIndex.SearchTopK(queryEmbedding, topK);
                if (local.Length == 0)
                {
                    // Both Milvus and the local index came back empty, so the zero-result metric
                    // is counted and an empty array is returned.
                    Monitoring.MetricsRecorder.IncVectorZeroResult();
                    _logger.LogDebug("相似性搜索无结果，用户: {0}", userId);
                    return Array.Empty<VectorSearchResult>();
                }
                _logger.LogInformation("[FALLBACK+todo] 本地向量索引命中: {0}", local.Length);
                // Local distances become scores through 1 / (1 + distance): a distance of 0 gives
                // 1 and a distance of 1 gives 0.5. These results carry only a "fallback" flag as
                // metadata, with no user_id.
                return local.Select(t => new VectorSearchResult
                {
                    MemoryId = t.memoryId,
                    SimilarityScore = 1f / (1 + t.distance),
                    Metadata = new Dictionary<string, object> { ["fallback"] = true }
                }).ToArray();
            }

            // 转换memory_id格式：从32位十六进制恢复为标准UUID格式
            Func<string, string> FormatMemoryId = memoryId =>
            {
                // Null or empty input comes back unchanged, as does a 36-character value
                // containing a hyphen and anything of any other length.
                if (string.IsNullOrEmpty(memoryId)) return memoryId;
                
                // 如果已经是标准UUID格式，直接返回
                if (memoryId.Length == 36 && memoryId.Contains("-"))
                    return memoryId;
                
                // 如果是32位十六进制，转换为标准UUID格式
                if (memoryId.Length == 32 && !memoryId.Contains("-"))
                {
                    // A 32-character hyphen-free value is split into groups of 8, 4, 4, 4 and 12
                    // characters joined by hyphens, which gives a 36-character GUID layout.
                    return $"{memoryId.Substring(0, 8)}-{memoryId.Substring(8, 4)}-{memoryId.Substring(12, 4)}-{memoryId.Substring(16, 4)}-{memoryId.Substring(20, 12)}";
                }
                
                return memoryId;
            };

            // These values track hits dropped as 32-character hex IDs, both for the metric and for
            // the later cleanup decisions, and collect the accepted IDs.
            bool hasHexIds = false;
            int filteredOutHexCount = 0;
            var validIds = new List<string>();
            
            foreach (var result in results)
            {
                var memoryId = string.Empty;
                
                // 优先检查memory_id字段，然后检查id字段
                if (result.Metadata.TryGetValue("memory_id", out var memoryIdObj) && !string.IsNullOrEmpty(memoryIdObj?.ToString()))
                {
                    // memory_id wins over id. A hit with neither field, or with only empty values,
                    // is logged with its available keys and skipped.
                    memoryId = memoryIdObj.ToString();
                }
                else if (result.Metadata.TryGetValue("id", out var idObj) && !string.IsNullOrEmpty(idObj?.ToString()))
                {
                    memoryId = idObj.ToString();
                }
                else
                {
                    _logger.LogWarning("Milvus结果中未找到memory_id或id字段，可用字段: {0}", 
                        string.Join(", ", result.Metadata.Keys));
                    continue;
                }
                
                // 过滤32位十六进制ID（可能是孤儿向量）
                if (memoryId.Length == 32 && !memoryId.Contains("-"))
                {
                    // Hex IDs are counted and dropped here. IDs of any other length that are not
                    // 36 characters with a hyphen fall through both checks and are dropped without
                    // being counted.
                    hasHexIds = true;
                    filteredOutHexCount++;
                    continue;
                }
                
                // 处理有效的UUID
                if (memoryId.Length == 36 && memoryId.Contains("-"))
                {
                    var formattedMemoryId = FormatMemoryId(memoryId);
                    _logger.LogDebug("Milvus有效memory_id: {0}", formattedMemoryId);
                    validIds.Add(formattedMemoryId);
                }
            }
            
            // 仅取前topK个有效ID，防止 In 过滤参数膨胀
            var memoryIds = validIds.Distinct().Take(topK).ToArray();

            // 若虽然命中32-hex但有效UUID为0，则尝试二次清理+短延迟重试一次
            if (memoryIds.Length == 0 && filteredOutHexCount > 0)
            {
                // This branch runs only when no UUID survived and at least one hex ID was dropped.
                // Cleanup runs synchronously, and only if it reports success does the code reload,
                // wait 200 ms, search again and rebuild the ID list from the new hits.
                try
                {
                    _logger.LogInformation("Milvus仅命中32-hex（有效UUID=0），执行一次同步清理+重载+重搜以降低首轮回退");
                    var cleaned = await _milvusService.CleanupOldDataAsync(msg => _logger.LogInformation(msg));
                    if (cleaned)
                    {
                        await _milvusService.LoadCollectionAsync(_options.Storage.Milvus.CollectionName);
                        await Task.Delay(200, cancellationToken);
                        var re = await _milvusService.SearchVectorsAsync(
                            _options.Storage.Milvus.CollectionName, queryEmbedding, expandedTopK);
                        if (re != null && re.Length > 0)
                        {
                            // 用第二次结果覆盖memoryIds（仅收集有效发现）
                            validIds.Clear();
                            // The counters are reset so the warning, metric and reactive cleanup
                            // below reflect the second search rather than the first.
                            filteredOutHexCount = 0;
                            hasHexIds = false;
                            foreach (var r in re)
                            {
                                // The rebuild reads only memory_id; hits that carry just an id
                                // field are ignored in this pass.
                                if (r.Metadata.TryGetValue("memory_id", out var mid) && !string.IsNullOrEmpty(mid?.ToString()))
                                {
                                    var m = mid.ToString();
                                    if (m.Length == 36 && m.Contains('-'))
                                        validIds.Add(FormatMemoryId(m));
                                    else if (m.Length == 32 && !m.Contains('-'))
                                    { filteredOutHexCount++; hasHexIds = true; }
                                }
                            }
                            // Distinct runs before Take, so duplicate hits do not use up slots:
                            // hits A, A, B with topK 2 give A, B.
                            memoryIds = validIds.Distinct().Take(topK).ToArray();
                        }
                    }
                }
                catch (Exception rex)
                {
                    _logger.LogDebug("十六进制清理重试失败: {0}", rex.Message);
                }
            }

            // No usable UUID remained even after the retry. Unlike the empty-result case, this
            // path does not consult the local index.
            if (memoryIds.Length == 0)
            {
                _logger.LogDebug("Milvus 返回但缺少有效 UUID 结果，用户: {0}", userId);
                return Array.Empty<VectorSearchResult>();
            }

            var searchResultsAgg = memoryIds
                .Select(mid =>
                {
                    // Each kept ID is matched back to the first hit in results whose memory_id
                    // equals it, and then by id. If neither matches, the entry gets a score of 0
                    // and empty metadata.
                    var r = results.FirstOrDefault(r => r.Metadata.TryGetValue("memory_id", out var x) && (x?.ToString() ?? string.Empty) == mid)
                            ?? results.FirstOrDefault(r => r.Metadata.TryGetValue("id", out var y) && (y?.ToString() ?? string.Empty) == mid);
                    return new VectorSearchResult
                    {
                        MemoryId = mid,
                        SimilarityScore = r?.Score ?? 0f,
                        Metadata = r?.Metadata ?? new Dictionary<string, object>()
                    };
                })
                .OrderByDescending(r => r.SimilarityScore)
                .Take(topK)
                .ToArray();
            
            // Hex IDs found in the final pass trigger a warning and a metric. They can also
            // trigger a background cleanup, at most once per five minutes across all instances.
            if (hasHexIds)
            {
                _logger.LogWarning("Milvus检索过滤了 {0} 个32位十六进制ID（疑似孤儿向量）", filteredOutHexCount);
                Monitoring.MetricsRecorder.AddHexFiltered(filteredOutHexCount);
                // 反应式清理：检测到十六进制ID时，合并删除动作并做节流
                var now = DateTime.UtcNow;
                // _lastReactiveCleanupUtc starts at DateTime.MinValue, so the first detection
                // always passes this check. The timestamp is stamped before the task starts, so
                // the throttle window begins even if that cleanup later fails.
                if (now - _lastReactiveCleanupUtc >= _reactiveCleanupMinInterval)
                {
                    _lastReactiveCleanupUtc = now;
                    // The task is not awaited, so the search returns without waiting for the
                    // cleanup. Its exceptions are caught and logged inside the task so they never
                    // reach the caller.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            _logger.LogInformation("触发 Milvus 观测型清理（检测到32-hex结果）：先定向删除，再全量清理");
                            // Hex IDs are taken from results' memory_id fields, which is the
                            // first-round result set. Distinct collapses repeats before the
                            // targeted delete.
                            var hexIds = results
                                .Select(r => r.Metadata.TryGetValue("memory_id", out var v) ? (v?.ToString() ?? string.Empty) : string.Empty)
                                .Where(s => !string.IsNullOrEmpty(s) && s.Length == 32 && !s.Contains('-'))
                                .Distinct()
                                .ToArray();
                            if (hexIds.Length > 0)
                            {
                                // A targeted delete of the hex IDs runs first, followed by a full
                                // CleanupOldDataAsync pass; both are skipped only when no hex ID
                                // was collected.
                                await _milvusService.DeleteByMemoryIdsAsync(hexIds, m => _logger.LogInformation(m));
                            }
                            var ok = await _milvusService.CleanupOldDataAsync(msg => _logger.LogInformation(msg));
                            if (ok)
                            {
                                _logger.LogInformation("Milvus 观测型清理完成");
                            }
                            else
                            {
                                _logger.LogWarning("Milvus 观测型清理失败");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning("Milvus 观测型清理异常: {0}", ex.Message);
                        }
                    });
                }
            }
            // The hits metric counts only the UUID results returned here; local fallback hits and
            // empty returns do not reach this point.
            Monitoring.MetricsRecorder.AddVectorHits(searchResultsAgg.Length);
            _logger.LogInformation("相似性搜索完成，用户: {0}, 有效结果: {1}, 过滤hex: {2}", userId, searchResultsAgg.Length, filteredOutHexCount);
            return searchResultsAgg;
        }
        catch (Exception ex)
        {
            // Any unexpected exception in the flow, apart from the cleanup and retry blocks that
            // catch their own, ends here as an empty result.
            _logger.LogError(ex, "相似性搜索失败，用户: {0}", userId);
            return Array.Empty<VectorSearchResult>();
        }
    }

    /// <summary>
    /// 批量存储向量嵌入
    /// </summary>
    /// <param name="vectors">向量列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>存储任务</returns>
    public async Task<bool> StoreVectorsBatchAsync(VectorData[] vectors, CancellationToken cancellationToken = default)
    {
        // A null or empty batch counts as success and makes no Milvus call.
        if (vectors == null || vectors.Length == 0)
        {
            return true;
        }

        try
        {
            _logger.LogDebug("开始批量存储向量嵌入，数量: {0}", vectors.Length);

            // The field mapping and defaults match StoreVectorAsync. However, IDs are not checked
            // for UUID shape here, and a null Metadata on any item throws and fails the whole
            // batch.
            var insertData = vectors.Select(vector => new Dictionary<string, object>
            {
                ["memory_id"] = vector.MemoryId,
                ["embedding"] = vector.Embedding,
                ["user_id"] = vector.Metadata.GetValueOrDefault("user_id", ""),
                ["memory_type"] = vector.Metadata.GetValueOrDefault("memory_type", 0),
                ["importance"] = vector.Metadata.GetValueOrDefault("importance", 0),
                ["created_at"] = vector.Metadata.GetValueOrDefault("created_at", DateTime.UtcNow)
            }).ToArray();

            // All rows go out in a single insert, so the batch succeeds or fails as a whole. No
            // collection load follows, and the local index is not updated.
            if (!await _milvusService.InsertVectorsAsync(
                    _options.Storage.Milvus.CollectionName, vectors.Select(v => v.Embedding).ToArray(), insertData))
            {
                _logger.LogWarning("批量存储向量嵌入失败，数量: {0}", vectors.Length);
                return false;
            }

            _logger.LogInformation("批量存储向量嵌入成功，数量: {0}", vectors.Length);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量存储向量嵌入失败，数量: {0}", vectors.Length);
            return false;
        }
    }

    /// <summary>
    /// 批量删除向量嵌入
    /// </summary>
    /// <param name="memoryIds">记忆ID列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除任务</returns>
    public async Task<int> DeleteVectorsBatchAsync(string[] memoryIds, CancellationToken cancellationToken = default)
    {
        // A null or empty list returns 0 without touching Milvus.
        if (memoryIds == null || memoryIds.Length == 0)
        {
            return 0;
        }

        try
        {
            _logger.LogDebug("开始批量删除向量嵌入，数量: {Count}", memoryIds.Length);

            var deletedCount = 0;
            // Deletes run one at a time. DeleteVectorAsync catches its own errors, so one failure
            // does not stop the rest, and the count is the number of deletes the service reported
            // as successful.
            foreach (var memoryId in memoryIds)
            {
                if (await DeleteVectorAsync(memoryId, cancellationToken))
                {
                    deletedCount++;
                }
            }

            _logger.LogInformation("批量删除向量嵌入成功，数量: {Count}", deletedCount);
            return deletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量删除向量嵌入失败，数量: {Count}", memoryIds.Length);
            return 0;
        }
    }

    /// <summary>
    /// 检查向量是否存在
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否存在</returns>
    public async Task<bool> ExistsAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("检查向量是否存在: {MemoryId}", memoryId);

            // Existence means the filtered search returned at least one hit. An unknown collection
            // dimension makes SearchByMemoryIdAsync return empty, so this reports false.
            var results = await SearchByMemoryIdAsync(memoryId);
            var exists = results != null && results.Length > 0;

            _logger.LogDebug("向量存在检查完成: {MemoryId}, 存在: {Exists}", memoryId, exists);
            return exists;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "向量存在检查失败: {MemoryId}", memoryId);
            return false;
        }
    }

    /// <summary>
    /// 按 memory_id 过滤检索该条向量记录；查询向量取集合维度的零向量，只用于满足检索接口
    /// </summary>
    private async Task<WslContainerd.Milvus.Models.VectorSearchResult[]> SearchByMemoryIdAsync(string memoryId)
    {
        var collectionName = _options.Storage.Milvus.CollectionName;
        // The dimension is needed to build a query vector of the right length. A missing
        // collection info or a non-positive dimension makes the method return an empty array
        // without searching.
        var dimension = (await _milvusService.GetCollectionInfoAsync(collectionName))?.Dimension ?? 0;
        if (dimension <= 0)
        {
            return Array.Empty<WslContainerd.Milvus.Models.VectorSearchResult>();
        }
        // Backslashes are escaped before quotes so the backslashes added for quotes are not
        // doubled again: a"b becomes a\"b inside the filter string. A null memoryId throws here,
        // and the calling methods catch it.
        var escaped = memoryId.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // The zero vector only satisfies the search signature; the memory_id filter and the limit
        // of 1 decide which hit comes back.
        return await _milvusService.SearchVectorsAsync(collectionName, new float[dimension], 1, $"memory_id == \"{escaped}\"");
    }

}
