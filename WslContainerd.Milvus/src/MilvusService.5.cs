/*
 * Connects to a Milvus vector database reached through WSL, stores and searches memory embeddings,
 * and creates, checks and cleans collections. Most operations get a client from
 * CreateMilvusClientAsync, which reads host, port and database from the shared _config field. When
 * no client comes back, several of them fall back to IWslService status checks, YAML-based
 * collection initialisation or shell commands. _config starts as MilvusConfig.Default and is
 * replaced only by CreateFreshClientAsync and GetOrCreateClientAsync. CheckCollectionInitialized,
 * CreateCollection and RefreshCollectionConnection therefore use whatever settings were loaded
 * last. Inserts rethrow wrapped exceptions for the caller's retry logic, and searches run under
 * CommonUtils.Retry.
 */
using Microsoft.Extensions.Logging;
using Milvus.Client;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Milvus.Helpers;
using WslContainerd.Milvus.Models;
using WslContainerd.Services.Abstractions;

namespace WslContainerd.Milvus;

/// <summary>
/// Milvus向量数据库服务
/// 提供向量存储、检索和集合管理功能
/// </summary>
public class MilvusService : IMilvusService, IServiceModule
{
    /// <summary>
    /// Typed Microsoft logger used for all logging in this class. CreateMilvusClientAsync also
    /// reads it through the non-generic ILogger interface.
    /// </summary>
    private readonly ILogger<MilvusService> _logger;
    /// <summary>
    /// Supplies the WSL address, plus everything the fallback paths use: collection status checks,
    /// YAML-based collection initialisation and shell commands.
    /// </summary>
    private readonly IWslService _wslService;
    /// <summary>
    /// Used only by _getConfig, to look up a container address.
    /// </summary>
    private readonly IContainerService _containerService;

    /// <summary>
    /// Connection settings shared by every method that needs host, port, database or mirrors. The
    /// field starts as MilvusConfig.Default and is replaced each time CreateFreshClientAsync or
    /// GetOrCreateClientAsync runs.
    /// </summary>
    private IMilvusConfig _config = MilvusConfig.Default;

    /// <summary>
    /// Fixed module code exposed through IServiceModule.
    /// </summary>
    public string Code => "milvus";

    /// <summary>
    /// 构造函数 - 自动从 WSL 获取 IP 地址并加载配置
    /// </summary>
    /// <param name="logger">日志服务</param>
    /// <param name="wslService">WSL 服务（通过依赖注入自动提供）</param>
    public MilvusService(
        ILogger<MilvusService> logger,
        IWslService wslService,
        IContainerService containerService)
    {
        // Dependencies are stored as given. No configuration is loaded here, so _config stays
        // MilvusConfig.Default until one of the config-refreshing methods runs.
        _logger = logger;
        _wslService = wslService;
        _containerService = containerService;
        // 配置将在初始化时异步加载
    }

    /// <summary>
    /// Builds a new MilvusConfig from the WSL address text. The first space-separated token is the
    /// host, and the second is the port when it parses as an integer. The database is fixed to
    /// ai_chat_memory, and the mirrors come from MilvusConfig.DockerMirrors.
    /// </summary>
    private async Task<IMilvusConfig> _getConfig()
    {
        // TrimStart removes leading whitespace, so a leading space cannot produce an empty
        // parts[0]. A null address text throws a NullReferenceException here. Tokens after the
        // second one are ignored.
        var parts = (await _wslService.GetWslIpWithPortAsync()).TrimStart().Split(' ');
        var ip = parts[0];
        // With a single token the port string is null. int.TryParse then fails, and the default
        // port is used.
        var port = parts.Length > 1 ? parts[1] : null;
        var alias = await _containerService.GetWslContainerIpAsync("wsl-containerd-milvus-standalone-1");
        var mirrors = MilvusConfig.DockerMirrors;
        // Example: "h 19531" gives host h and port 19531. Both "h" and "h abc" give host h and
        // port 19530, because the port falls back whenever the second token is missing or not a
        // number.
        return new MilvusConfig(
             host: ip,
             port: int.TryParse(port, out var p) ? p : 19530,
             database: "ai_chat_memory",
             mirrors: mirrors
         );
    }

    /// <summary>
    /// 创建Milvus客户端实例 - 使用默认数据库配置
    /// </summary>
    /// <returns></returns>
    private async Task<MilvusClient?> CreateFreshClientAsync()
    {
        // The configuration is rebuilt from WSL on every call, so each new client follows the
        // current WSL address and never reuses a stale one.
        _config = await _getConfig();
        // The client uses plain connections (ssl: false) and is not disposed here, so the caller
        // owns it and must dispose it.
        return new MilvusClient(_config.Host, port: _config.Port, ssl: false);
    }

    /// <summary>
    /// Returns whatever CreateMilvusClientAsync returns, null included, so every caller has to
    /// handle a missing client.
    /// </summary>
    private async Task<MilvusClient?> GetOrCreateClientAsync()
    {
        // This refreshes _config before delegating, because CreateMilvusClientAsync reads host and
        // port only from _config.
        _config = await _getConfig();
        return await CreateMilvusClientAsync();
    }

    /// <summary>
    /// 创建Milvus客户端实例 - 使用默认数据库配置
    /// </summary>
    /// <returns></returns>
    private async Task<MilvusClient?> CreateMilvusClientAsync()
    {
        Exception lastException = new Exception("所有配置均尝试失败");
        // The cast gives null only when _logger is null, and the null-conditional call below
        // tolerates that.
        var logger = _logger as ILogger;
        // _config is read once into a local, so a concurrent refresh of the field cannot change
        // host, port and database halfway through this method.
        var config = _config;
        // 使用配置文件中的设置
        var host = config.Host;
        int port = config.Port;
        // The database name is used only in the connection log line below. It is not passed to the
        // MilvusClient constructor.
        string database = config.Database;

        // 如果配置文件没有设置，才从配置服务获取
        if (string.IsNullOrEmpty(host) && _wslService != null)
        {
            // Reached only when the configured host is null or empty. This address text is split
            // on ':', unlike _getConfig, which splits on a space. So "h:19531" gives host h and
            // port 19531. A value without a colon becomes the host and keeps the configured port.
            var ipWithPort = await _wslService.GetWslIpWithPortAsync();
            if (!string.IsNullOrEmpty(ipWithPort))
            {
                var parts = ipWithPort.Split(':');
                host = parts[0];
                // A port part that does not parse leaves the configured port unchanged. Any text
                // after a second colon is ignored.
                if (parts.Length > 1 && int.TryParse(parts[1], out var parsedPort))
                {
                    port = parsedPort;
                }
            }
        }

        // 使用最终确定的配置进行连接
        logger?.LogInformation("正在连接到Milvus: {0}:{1} (数据库: {2})", host, port, database);

        try
        {
            var config1 = new MilvusClient(host, port: port, ssl: false);
            config1.Dispose();
            return null;
        }
        catch (Exception ex)
        {
            lastException = ex;
        }

        return null;
    }

    /// <summary>
    /// 使用示例
    /// </summary>
    /// <returns></returns>
    public async Task RunDemoAsync()
    {
        // 1. 连接 Milvus
        using var client = new MilvusClient("10.8.0.2:19530", ssl: false);

        // 2. 创建集合
        var collection = await client.CreateCollectionAsync(
            "demo",
            new[]
            {
                FieldSchema.Create<long>("id", isPrimaryKey: true),
                FieldSchema.CreateVarchar("memory_id", 32),
                FieldSchema.CreateFloatVector("vector", 8),
                FieldSchema.Create<long>("user_id"),
                FieldSchema.CreateVarchar("memory_type", 32),
                FieldSchema.Create<long>("timestamp"),
                FieldSchema.CreateVarchar("memory_text", 65535)
            });
    }

    /// <summary>
    /// 插入向量数据
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="embeddings">向量数据</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> InsertVectorsAsync(string collectionName, VectorEmbeddingBatch embeddings)
    {
        // The batch is logged before the insert, so a failed insert still leaves a record of which
        // batch was attempted.
        try
        {
            // BatchIndex is zero-based, so it is logged as BatchIndex + 1. Batch 0 of 3 appears as
            // "1/3".
            _logger.LogInformation("插入向量到集合 {Collection}, 批次 {Index}/{Total}",
                collectionName, embeddings.BatchIndex + 1, embeddings.TotalBatches);

            // 使用 MilvusClient 库进行插入操作
            var response = await InsertWithMilvusClientAsync(collectionName, embeddings.Embeddings);
            // A false result from the helper is returned as is, with no exception. That happens
            // when no client was available or when no rows were inserted. Only thrown errors take
            // the retry path below.
            return response;
        }
        catch (Exception ex)
        {
            // 如果是集合不存在的错误，无需抛出异常，因为已经在更早的步骤中处理了
            if (ex.Message.Contains("collection not found") || ex.Message.Contains("doesn't exist"))
            {
                // Both catch branches wrap the original error as InnerException and throw. The
                // message check changes only the log text and the new exception's message. The
                // caller's retry logic sees a failure either way.
                _logger.LogWarning("插入向量时发现集合不存在，但系统会自动重试: {Message}", ex.Message);
                // 直接返回，让后续重试逻辑处理
                throw new Exception($"插入向量时发现集合不存在，将自动重试: {collectionName}", ex);
            }

            // Unlike the collection-not-found branch, which logs only the message, this branch
            // passes the full exception to the logger, stack trace included.
            _logger.LogWarning(ex, "插入向量失败，将自动重试: {Collection}", collectionName);
            // 抛出异常，以便Strategy层的重试机制可以捕获并重试
            throw new Exception($"插入向量失败，将自动重试: {collectionName}", ex);
        }
    }

    /// <summary>
    /// 使用 MilvusClient 库进行插入操作
    /// </summary>
    private async Task<bool> InsertWithMilvusClientAsync(string collectionName, VectorEmbedding[] embeddings)
    {
        // A null client is reported as false, not as an exception, so InsertVectorsAsync returns
        // false without retrying.
        var milvusClient = await CreateMilvusClientAsync();
        if (milvusClient == null)
        {
            _logger.LogWarning("无法创建MilvusClient");
            return false;
        }

        // 获取集合引用
        var collection = milvusClient.GetCollection(collectionName);
        // A load failure is only logged, so the insert is still attempted on a collection that
        // could not be loaded.
        try
        {
            // 确保集合已加载到内存中（插入前必须执行）
            _logger.LogDebug("加载集合到内存: {Collection}", collectionName);
            await collection.LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("加载集合失败（可能已加载）: {Message}", ex.Message);
            // 继续执行，可能集合已经加载
        }

        // Everything from building the columns to the flush sits inside this try. Its exceptions
        // reach InsertVectorsAsync only after the finally block has disposed the client.
        try
        {
            // 调用MilvusClient的InsertAsync方法
            var id = 0;
            // 创建插入数据 - 按Python端期望的schema顺序
            var config = new MilvusDatabaseConfig
            {
                Fields = new List<FieldSchemaConfig>
                {
                    new() { Name = "id", Type = "INT64", IsPrimaryKey = true, AutoId = true },
                    new() { Name = "memory_id", Type = "VARCHAR", MaxLength = 32, IsPrimaryKey = false },
                    new() { Name = "vector", Type = "FLOAT_VECTOR", Dimension = 1536 },
                    new() { Name = "user_id", Type = "INT64" },
                    new() { Name = "memory_type", Type = "VARCHAR", MaxLength = 32 },
                    new() { Name = "timestamp", Type = "INT64" },
                    new() { Name = "memory_text", Type = "VARCHAR", MaxLength = 65535 }
                }
            };
            // This per-record builder is not used for the insert below. The schema marks id as
            // AutoId, so the server assigns the primary key.
            var insertVectors = (VectorEmbedding e) => new List<FieldData>
            {
                new Int64FieldData("id", new[] { (long)id++ }),
                FieldData.Create("memory_id", new[] { e.MemoryId }),
                FieldData.CreateFloatVector("vector", new[] { e.Vector }),
                // 针对 user_id将数据强制重新整理（将 ulong 转换为 long）
                new Int64FieldData("user_id", new[] { unchecked((long)e.UserId) }),
                FieldData.Create("memory_type", new[] { e.MemoryType }),
                new Int64FieldData("timestamp", new[] { e.Timestamp }),
                FieldData.Create("memory_text", new[] { e.MemoryText })
            };
            // Each field becomes one column holding the values of all embeddings, in order. The
            // id column is left out, so 4 embeddings produce 6 FieldData items of 4 rows each.
            var vectorData = new List<FieldData>
            {
                FieldData.Create("memory_id", embeddings.Select(e => e.MemoryId).ToArray()),
                FieldData.CreateFloatVector("vector", embeddings.Select(e => e.Vector).ToArray()),
                new Int64FieldData("user_id", embeddings.Select(e => unchecked((long)e.UserId)).ToArray()),
                FieldData.Create("memory_type", embeddings.Select(e => e.MemoryType).ToArray()),
                new Int64FieldData("timestamp", embeddings.Select(e => e.Timestamp).ToArray()),
                FieldData.Create("memory_text", embeddings.Select(e => e.MemoryText).ToArray())
            };

            // 合并前：检查每个列表的大属性
            foreach (var item in vectorData)
            {
                // Each column check has its own try. An exception while reading one field is
                // logged, and the loop moves on to the next field.
                try
                {
                    // prop.Name, used in the checks and warnings below, is the CLR type name of
                    // this FieldData item, not the field name held in name.
                    var prop = item.GetType();
                    var name = item.FieldName;
                    // Items without a field name are skipped before any check runs.
                    if (name == null) continue;
                    switch (item)
                    {
                        // Whichever Int64 column triggers this case, it compares the row counts of
                        // every Int64FieldData named user_id. vectorData holds a single user_id
                        // column, so d has one entry.
                        case Int64FieldData v:
                        {
                            var a = vectorData.OfType<Int64FieldData>();
                            var b = a.Where(x => {
                                    var aa = x;
                                    return aa.FieldName == "user_id";
                                });
                            var c = b.Select(x => {
                                    var aa = x;
                                    return aa.Data.Count;
                                });
                            var d = c.ToList();
                            // d[0] is the reference value. Any count that differs from the first
                            // one makes the field be logged as inconsistent.
                            if (d.Any(x => x != d[0]))
                                _logger.LogWarning("字段 {Field} 长度不一致: {Values}", prop.Name,
                                    string.Join(", ", d));
                            // Each check only reads and logs. continue moves to the next item, and
                            // vectorData itself is never changed.
                            continue;
                        }
                        // d holds the row counts of each StringFieldData whose FieldName equals
                        // prop.Name. When d is empty, Any returns false and nothing is logged.
                        case StringFieldData v:
                        {
                            var a = vectorData.OfType<StringFieldData>();
                            var b = a.Where(x => {
                                    var aa = x;
                                    return aa.FieldName == prop.Name ;});
                            var c = b.Select(x => {
                                    var aa = x;
                                    return aa.Data.Count;
                                });
                            var d = c.ToList();
                            if (d.Any(x => x != d[0]))
                                _logger.LogWarning("字段 {Field} 长度不一致: {Values}", prop.Name,
                                    string.Join(", ", d));
                            continue;
                        }
                        // For vector columns the values compared are dimensions (Dim), not row
                        // counts. Dim.Value throws when Dim has no value. The lazy query runs in
                        // ToList, inside the try, so that exception goes to the catch below.
                        case FloatVectorFieldData v:
                        {
                            var a = vectorData.OfType<FloatVectorFieldData>();
                            var b = a.Where(x => {
                                    var aa = x;
                                    var dd = aa.FieldName ;
                                    var ee = dd == prop.Name ;
                                    return  ee;
                                });
                            var c = b.Select(x => {
                                    var aa = x;
                                    var dd = aa.Dim;
                                    var ee = dd.Value; 
                                        return ee;
                                });
                            var d = c.ToList();
                            if (d.Any(x => x != d[0]))
                                _logger.LogWarning("字段 {Field} 长度不一致: {Values}", prop.Name,
                                    string.Join(", ", d));
                            continue;
                        }
                        // Field types other than Int64, String and FloatVector are logged as
                        // unchecked and passed through unchanged.
                        default:
                            _logger.LogWarning("字段 {Field} 类型 {Type} 未检查", name, item.GetType());
                            _logger.LogDebug("字段 {Field} 类型 {Type}", name, item.GetType());
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    // Only a warning is written. A failing check never stops the insert that
                    // follows.
                    _logger.LogWarning(ex, "合并前字段读取异常: {Message}", ex.Message);
                }
            }

            // The flush right after the insert makes the new rows durable before the client is
            // disposed. Success means the server reports at least one inserted row. An empty
            // embeddings array therefore yields false.
            var result = await collection.InsertAsync(vectorData);
            await collection.FlushAsync();

            _logger.LogInformation("插入完成，result: {Result}", result);
            return result.InsertCount > 0;
        }
        finally
        {
            // The client is disposed even when the insert or flush throws, so no connection
            // outlives this call.
            milvusClient.Dispose();
        }
    }

    /// <summary>
    /// Initialisation goes through WSL, not a Milvus client. GetEasyEmbedYaml produces a pattern
    /// and compressed YAML for the collection, and InitCollectionViaYaml applies them against the
    /// same host and port.
    /// </summary>
    public async Task<bool> CheckCollectionInitialized(string collectionName)
    {
        // The YAML is built from the _config currently held. If no client has been created yet,
        // that is still MilvusConfig.Default.
        var (pattern, compressedYaml) =
            CommonUtils.GetEasyEmbedYaml(_config.Host, _config.Port, _config.Mirrors, collectionName);
        var result = await _wslService.InitCollectionViaYaml(collectionName, _config.Host, _config.Port, pattern,
            compressedYaml);
        // Only a positive result from InitCollectionViaYaml counts as initialized. Zero or a
        // negative result means not initialized.
        return result > 0;
    }

    /// <summary>
    /// 多字段搜索方法 - 支持搜索记忆ID和向量
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="topK">返回结果数量</param>
    /// <param name="queryVector">查询向量</param>
    /// <param name="filter">搜索过滤条件</param>
    /// <param name="ip"></param>
    /// <returns>搜索结果</returns>
    public async Task<VectorSearchResult[]> SearchSimilarAsync(string collectionName, int topK,
        float[] queryVector, string? filter = null, string? ip = null)
    {
        // The whole search runs under CommonUtils.Retry with 3 attempts. The inner search also
        // wraps its body in a second Retry of 3 attempts.
        return await CommonUtils.Retry(() =>  InnerSearchSimilarAsync(collectionName, topK,
            queryVector,  filter, ip), 3, _logger, "SearchSimilarAsync");
    }
    
    /// <summary>
    /// The inner step of SearchSimilarAsync. If CreateMilvusClientAsync returns null, this method
    /// returns an empty array at once without entering its own Retry.
    /// </summary>
    public async Task<VectorSearchResult[]> InnerSearchSimilarAsync(string collectionName, int topK,
        float[] queryVector, string? filter = null, string? ip = null)
    {
        var milvusClient = await CreateMilvusClientAsync();
        if (milvusClient != null)
        {
            // The body below catches its own exceptions and turns them into an empty array, so
            // those errors never reach this Retry as exceptions.
            return await CommonUtils.Retry(async () =>
            {
                try
                {
                    _logger.LogInformation("执行Milvus语义搜索: {Collection}, topK={TopK}, filter={Filter}",
                        collectionName, topK, filter ?? "无");

                    // 检查参数有效性
                    if (queryVector == null || queryVector.Length == 0)
                    {
                        // A null or empty query vector skips the vector search. ListOnAsync
                        // receives collectionName, topK and ip instead, and its result, possibly
                        // null, is converted to an array.
                        _logger.LogWarning("搜索向量为空，使用默认向量");
                        return (await ListOnAsync(collectionName, topK, ip))?.ToArray();
                    }

                    // 获取集合引用
                    var collection = milvusClient.GetCollection(collectionName);
                    // 针对同一批次重试（并发暂存场景）：先插入缺失源头，再强制刷新
                    await FlushWithRetryAsync(collection, topK);
                    // FlushWithRetryAsync runs first, so an empty collection is seeded and flushed
                    // before the search. It swallows its own errors, so the search is attempted
                    // even when flushing failed.
                    return await ReloadFlushWithRetryAsync(milvusClient, collection, queryVector, filter, topK, collectionName);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "执行Milvus搜索失败");
                    // Callers get the same empty array for "no matches" and for a failed search.
                    return [];
                }
            }, 3, _logger, "SearchSimilarAsync")!;
        }

        // Reached only when CreateMilvusClientAsync returned null.
        return [];
    }

    /// <summary>
    /// Runs the vector search. It creates the collection with the default 1536-dimension schema if
    /// it is missing, loads it, searches the vector field by L2 distance, and turns each returned
    /// "file" entry into a VectorSearchResult with a score. Any exception gives an empty array.
    /// </summary>
    private async Task<VectorSearchResult[]> ReloadFlushWithRetryAsync(MilvusClient milvusClient, MilvusCollection collection, float[] queryVector, string? filter, int topK, string collectionName)
    {
        try
        {
            // 定义搜索向量 (模拟 1536 维向量)
            var searchVectors = new List<ReadOnlyMemory<float>>
            {
                new ReadOnlyMemory<float>(queryVector)
            };
            // When called from InnerSearchSimilarAsync the vector is never empty, because that
            // caller returns earlier for an empty one. This flag only affects logging.
            var emptyVector = searchVectors[0].Length == 0;
            if (emptyVector)
                _logger.LogInformation("搜索向量长度：0");

            // 构建搜索参数 - 修复边界值问题
            var searchParams = new SearchParameters();
            // Seven output fields are requested, but only "file" is read when the results are
            // built below.
            searchParams.OutputFields.Add("memory_id");
            searchParams.OutputFields.Add("memory_type");
            searchParams.OutputFields.Add("metadata");
            searchParams.OutputFields.Add("timestamp");
            searchParams.OutputFields.Add("user_id");
            searchParams.OutputFields.Add("memory_text");
            searchParams.OutputFields.Add("file");

            // 确保搜索参数在合理范围内
            var safeTopK = Math.Max(1, topK);
            // The value logged here is topK raised to at least 1. For example, topK = 0 or -3
            // searches for one neighbour, and topK = 5 stays 5.
            _logger.LogDebug("调整后的安全搜索参数 safeTopK: {0}", safeTopK);
            // 添加必要参数
            searchParams.ExtraParameters["nprobe"] = "8";

            // 执行搜索
            _logger.LogDebug("执行向量搜索: vector长度={0}, topK={1}", searchVectors[0].Length, safeTopK);

            // This schema is used only if the collection does not exist yet. An existing
            // collection keeps its own schema and vector dimension.
            var schema = CollectionSchemaBuilder.CreateDefaultSchema(vectorDim: 1536);
            var options = CreateCollectionOptions.Default;

            // The collection must exist and be loaded before SearchAsync can query it, so the
            // create-if-missing step comes first, then LoadAsync.
            if (!await milvusClient.HasCollectionAsync(collectionName))
                await milvusClient.CreateCollectionAsync(collectionName, schema, options);
            await collection.LoadAsync();
            _logger.LogInformation("集合 {Collection} 已载入内存", collectionName);
            
            // With the L2 metric a smaller score means a closer vector. The limit passed is
            // safeTopK, not the raw topK.
            var searchResult = await collection.SearchAsync<float>("vector",
                searchVectors, SimilarityMetricType.L2, safeTopK, searchParams);
            _logger.LogDebug("搜索返回 {0} 个结果", searchResult.Limits.Count);
            _logger.LogDebug("RowCounts.Count: {0}", searchResult.Limits.Count);

            // 转换结果 - 使用正确的API访问搜索结果
            var refinedResults = new List<VectorSearchResult>();

            var results = searchResult;
            // 遍历实际返回的结果而不是依赖IdTopK
            var output = results.GetField<Struct[]>("file")
                .OfType<Dictionary<string, object?>>();
            // Elements of the "file" field that are not Dictionary<string, object?> are dropped by
            // OfType. The position in the filtered sequence indexes into Scores, so the i-th kept
            // entry gets score i, or 0 if Scores is shorter.
            VectorSearchResult[] a = [
                .. output.Select((dict, index) => new VectorSearchResult
                {
                    Fields = dict ?? throw new InvalidOperationException(nameof(dict)),
                    Score = TryGetScore(results, (ulong)index)
                })
            ];
            _logger.LogInformation("输出 {0} 个结果", a.Length);

            // Log the search results for debugging
            foreach (var result in searchResult.Limits)
            {
                _logger.LogInformation("📊 返回 {Count} 条搜索结果", result);
            }

            _logger.LogInformation("✅ 语义搜索成功 (找到 {Count} 条结果)", refinedResults.Count);
            return a;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重试搜索执行异常");
            return Array.Empty<VectorSearchResult>();
        }
    }

    /// <summary>
    /// This is a bounds-checked lookup. An empty Scores list, or an index at or past Count, returns
    /// 0 instead of throwing.
    /// </summary>
    private static float TryGetScore(SearchResults results, ulong i)
    {
        var similarityScores = results.Scores;
        // Example: with three scores, index 2 returns Scores[2], while index 3 and any index into
        // an empty list return 0.
        return similarityScores.Count > 0 && i < (ulong)similarityScores.Count
            ? similarityScores[(int)i]
            : 0.0f;
    }

    /// <summary>
    /// 强制 flush：若无数据则补插
    /// </summary>
    private async Task FlushWithRetryAsync(MilvusCollection collection, int targetTopK)
    {
        // The outer try keeps this routine from throwing. Any error from flushing, seeding or
        // verification becomes a warning, and the search goes ahead.
        try
        {
            try
            {
                // A plain flush is tried first. Seeding starts only for an exception whose message
                // contains "Invalid argument" or "empty collection". Any other exception goes
                // straight to the outer catch.
                var flushResult = await collection.FlushAsync();
                _logger.LogDebug("flush 返回: {0}", flushResult);
            }
            catch (Exception ex) when (ex.Message.Contains("Invalid argument") ||
                                       ex.Message.Contains("empty collection"))
            {
                _logger.LogWarning("集合为空或不可写，尝试补插 10 条数据以满足 nlist 要求");
                // The seed is a single record with a zero 1536-dimension vector. Its GUID-based
                // memory_id keeps each seed distinct.
                var seed = new VectorEmbedding[]
                {
                    new VectorEmbedding
                    {
                        MemoryId = $"seed-{Guid.NewGuid()}",
                        Vector = new float[1536],
                        UserId = 78965432,
                        MemoryType = "conversation",
                        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        MemoryText = "seed"
                    }
                };

                // Seeding goes through InsertVectorsAsync. If that throws, the exception reaches
                // the outer catch and the rest of seeding is skipped.
                await InsertVectorsAsync(collection.Name, new VectorEmbeddingBatch
                {
                    Embeddings = seed,
                    BatchIndex = 0,
                    TotalBatches = 1
                });
                await collection.FlushAsync();

                // This allows at most 5 checks after the first seed. The loop stops as soon as the
                // query returns any row, so a collection that stays empty ends up with up to 6
                // seed inserts.
                const int maxEnsure = 5;
                for (var i = 0; i < maxEnsure; i++)
                {
                    // "id != 0" serves as the match-all filter. The limit is the caller's topK.
                    var existing = await collection.QueryAsync("id != 0",
                        new QueryParameters { OutputFields = { "id" }, Limit = targetTopK });

                    if (existing.Any())
                        break;

                    // i + 1 makes the log count start at 1, so the first retry shows as 1/5.
                    _logger.LogWarning("补插后集合仍为空，重试补插第 {0}/{1} 次", i + 1, maxEnsure);
                    // The seed array is built once before the loop, so each retry inserts a record
                    // with the same memory_id.
                    await InsertVectorsAsync(collection.Name, new VectorEmbeddingBatch
                    {
                        Embeddings = seed,
                        BatchIndex = 0,
                        TotalBatches = 1
                    });
                    await collection.FlushAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged here, not the stack trace.
            _logger.LogWarning("flush 失败: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Takes no id. It lists up to topK records of the collection with the filter "id != 0" and
    /// returns their output fields. ip is used only in the WSL status check on the fallback path.
    /// </summary>
    public async Task<VectorSearchResult[]> SearchByIdAsync(string collectionName, int topK, string? ip = null)
    {
        var milvusClient = await CreateMilvusClientAsync();
        if (milvusClient != null)
        {
            try
            {
                _logger.LogInformation("执行Milvus ID搜索: {Collection}", collectionName);

                // 获取集合引用
                var collection = milvusClient.GetCollection(collectionName);

                // 构建查询参数 - 按 ID 搜索
                var queryParams = new QueryParameters();
                // Six output fields are requested. Each returned row becomes one
                // VectorSearchResult carrying those fields.
                queryParams.OutputFields.Add("memory_id");
                queryParams.OutputFields.Add("memory_text");
                queryParams.OutputFields.Add("memory_type");
                queryParams.OutputFields.Add("file");
                queryParams.OutputFields.Add("timestamp");
                queryParams.OutputFields.Add("user_id");
                // The topK value is used directly as the row limit, with no clamping.
                queryParams.Limit = (int)topK;

                // 执行查询 - 使用 id != 0 匹配所有记录
                var queryResult = await collection.QueryAsync("id != 0", queryParams);
                // A query returns no distances, so these results get no Score.
                VectorSearchResult[] ss = [.. queryResult.Select(dict => new VectorSearchResult
                {
                    Fields = dict!
                })];
                // 转换结果
                return ss;
            }
            catch (Exception ex)
            {
                // After a failed query the method does not return here. It falls through to the
                // WSL status check and then returns the empty result.
                _logger.LogError(ex, "执行Milvus ID搜索失败");
            }
        }
        else
        {
            _logger.LogWarning("无法创建MilvusClient进行ID搜索");
        }

        // 如果无法执行Milvus搜索，尝试使用WSL检查集合状态
        if (_wslService != null)
        {
            try
            {
                // On this fallback path, the collection status is only logged. The method still
                // returns an empty result.
                var (exists, sizeBytes, metaDir) = await _wslService.CheckCollectionStatus(collectionName, ip);
                _logger.LogInformation("集合状态检查: {Collection}, 存在={Exists}, 大小={Size}字节",
                    collectionName, exists, sizeBytes);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "检查集合状态失败");
            }
        }

        _logger.LogInformation("返回空ID搜索结果");
        return Array.Empty<VectorSearchResult>();
    }

    /// <summary>
    /// 检查集合是否可访问
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否可访问的结果</returns>
    public async Task<bool> IsCollectionAccessible(string collectionName)
    {
        // "Accessible" means the server reports that the collection exists through
        // HasCollectionAsync. An exception counts as not accessible.
        var milvusClient = await CreateMilvusClientAsync();
        if (milvusClient != null)
        {
            try
            {
                // 尝试获取集合，如果能成功则表示集合可访问
                var collection = milvusClient.GetCollection(collectionName);
                // The value returned is the answer from HasCollectionAsync. The collection
                // reference from the line above is not used further.
                return await milvusClient.HasCollectionAsync(collectionName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "集合检查失败: {Collection}", collectionName);
                return false;
            }
        }

        // 如果Milvus客户端创建失败，回退到WSL检查
        if (_wslService == null) return false;
        try
        {
            // This WSL check is reached only when no client could be created. Its exists flag is
            // returned as it is.
            var (exists, _, _) = await _wslService.CheckCollectionStatus(collectionName);
            return exists;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "集合状态检查失败: {Collection}", collectionName);
            return false;
        }
    }

    /// <summary>
    /// 本地平方根距离归一至 [0,1] 区间
    /// </summary>
    /// <param name="rawDist">原始L2平方根距离</param>
    /// <returns>相似度分数（0-1）</returns>
    public static float DistToUnitInterval(float rawDist) =>
        DevTools.DistUnitRange[0] + (rawDist - DevTools.DistBase[0])
            * (DevTools.DistUnitRange[1] - DevTools.DistUnitRange[0])
            / (DevTools.DistBase[1] - DevTools.DistBase[0]);

    /// <summary>
    /// 暂存写入前的预检清理：若检测到32-hex ID，先清理再继续
    /// </summary>
    public async Task<bool> PreflightCleanupIfInvalidIdsAsync(string collectionName, int sampleTopK = 50,
        Action<string>? logCallback = null)
    {
        // Samples up to sampleTopK memory_id values, first by a query and, when nothing is found,
        // by a similarity search. It then deletes the sampled ids, but only when every sample is
        // 32 characters long with no hyphen. It returns false only when no client was created or
        // an error escapes the inner handlers. Skipped, partial or complete cleanup all return
        // true.
        try
        {
            var milvusClient = await CreateMilvusClientAsync();
            if (milvusClient == null)
            {
                logCallback?.Invoke("❌ 无法创建Milvus客户端");
                return false;
            }

            // 确保集合已加载
            var collection = milvusClient.GetCollection(collectionName);
            // A load failure is ignored, and sampling still goes ahead.
            try
            {
                await collection.LoadAsync();
            }
            catch
            {
            }

            // Filled by whichever extraction path below yields values first. Duplicates are
            // removed only just before deleting.
            var sampleIds = new List<string>();
            // Every query-based extraction attempt is inside this try. An error keeps whatever
            // sampleIds already holds, and the search fallback runs only if it is still empty.
            try
            {
                // 使用查询获取样本 ID（较稳妥）
                var qp = new QueryParameters();
                qp.OutputFields.Add("memory_id");
                // The sample size is at least 1, even when sampleTopK is 0 or negative.
                qp.Limit = Math.Max(1, sampleTopK);

                // The filter skips records whose memory_id is the empty string.
                var queryRes = await collection.QueryAsync("memory_id != ''", qp);

                // QueryResults 没有 Fields 属性或 TryGetValue 方法
                // 我们需要通过其他方式获取数据，比如使用反射或直接访问内部结构

                // 检查是否有其他可用属性或方法来访问字段数据
                var resultType = queryRes.GetType();
                // 尝试访问可能存在的属性或方法
                var fieldsProperty = resultType.GetProperty("Fields");
                // The query result is read by reflection. A "Fields" property, if there is one, is
                // treated as a dictionary from field name to a list of values.
                if (fieldsProperty != null)
                {
                    var fieldsObj = fieldsProperty.GetValue(queryRes);
                    if (fieldsObj is System.Collections.IDictionary dictFields)
                    {
                        foreach (var key in dictFields.Keys)
                        {
                            var keyStr = key?.ToString() ?? string.Empty;
                            // Keys are normalised by keeping only letters and digits and
                            // lower-casing, so "memory_id", "Memory_Id" and "MemoryId" all become
                            // "memoryid".
                            var cleanedKey = new string(keyStr.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                            if (cleanedKey == "memoryid" || cleanedKey == "memory_id")
                            {
                                if (dictFields[key ?? string.Empty] is System.Collections.IEnumerable list)
                                {
                                    foreach (var o in list)
                                    {
                                        // Null values, and values whose string form is empty, are
                                        // skipped.
                                        var s = o?.ToString();
                                        if (!string.IsNullOrEmpty(s)) sampleIds.Add(s);
                                    }
                                }
                            }
                        }
                    }
                }

                // 如果无法通过 Fields 获取，尝试其他方式
                if (sampleIds.Count == 0)
                {
                    // 尝试使用其他可能的属性
                    var dataProperty = resultType.GetProperty("FieldsData") ??
                                       resultType.GetProperty("OutputFieldsData");
                    // Second path: a "FieldsData" or "OutputFieldsData" property whose elements
                    // are field objects. Each element's name comes from its Name property, or from
                    // FieldName if Name is missing.
                    var dataValue = dataProperty?.GetValue(queryRes);
                    if (dataValue is System.Collections.IEnumerable fieldsData)
                    {
                        foreach (var fieldDataObj in fieldsData)
                        {
                            var fieldType = fieldDataObj.GetType();
                            var fieldName = fieldType.GetProperty("Name")?.GetValue(fieldDataObj)?.ToString() ??
                                            fieldType.GetProperty("FieldName")?.GetValue(fieldDataObj)?.ToString() ??
                                            string.Empty;
                            var cleanedFieldName = new string(fieldName.Where(char.IsLetterOrDigit).ToArray())
                                .ToLowerInvariant();

                            if (cleanedFieldName == "memoryid" || cleanedFieldName == "memory_id")
                            {
                                // Try to get data from property first
                                var dataObj = fieldType.GetProperty("Data")?.GetValue(fieldDataObj) ??
                                              fieldType.GetProperty("Values")?.GetValue(fieldDataObj);

                                // If still null, try to call methods that might exist
                                if (dataObj == null)
                                {
                                    // GetValues is invoked only when neither a Data nor a Values
                                    // property gave a value. If it throws, the error is ignored
                                    // and dataObj stays null.
                                    var getValuesMethod = fieldType.GetMethod("GetValues");
                                    if (getValuesMethod != null)
                                    {
                                        try
                                        {
                                            dataObj = getValuesMethod.Invoke(fieldDataObj, null);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                if (dataObj is System.Collections.IEnumerable dataList)
                                {
                                    foreach (var item in dataList)
                                    {
                                        string? s = item?.ToString();
                                        if (!string.IsNullOrEmpty(s)) sampleIds.Add(s);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // The fallback samples through a similarity search with a constant 1536-dimension
            // vector of 0.001. It only needs some rows back, not meaningful neighbours.
            if (sampleIds.Count == 0)
            {
                try
                {
                    // 1536 matches the vector dimension used by the seed record and by the default
                    // schema elsewhere in this class.
                    var dims = 1536;
                    var vector = Enumerable.Repeat(0.001f, dims).ToArray();
                    var searchVectors = new List<ReadOnlyMemory<float>> { new ReadOnlyMemory<float>(vector) };
                    var sp = new SearchParameters();
                    sp.OutputFields.Add("memory_id");
                    // Like the query path, the search asks for at least one result, even when
                    // sampleTopK is zero or negative.
                    var searchLimit = Math.Max(1, sampleTopK);
                    sp.ExtraParameters["nprobe"] = "8";
                    var sres = await collection.SearchAsync("vector", searchVectors, SimilarityMetricType.L2,
                        searchLimit, sp);

                    // 更多方式：尝试通过 results 的不同属性抓取 memory_id
                    var resultsType = sres.GetType();
                    // Search results are read through a "Results" or "Hits" property. Each hit's
                    // fields are read through "Fields", "OutputFields" or "Entity", and only
                    // dictionary-shaped fields are used.
                    var resultsProperty = resultsType.GetProperty("Results") ?? resultsType.GetProperty("Hits");
                    var resultsValue = resultsProperty?.GetValue(sres);
                    if (resultsValue is System.Collections.IEnumerable results)
                    {
                        foreach (var item in results)
                        {
                            var ret = item.GetType();
                            var fieldsProperty = ret.GetProperty("Fields") ??
                                                 ret.GetProperty("OutputFields") ?? ret.GetProperty("Entity");
                            var fieldsValue = fieldsProperty?.GetValue(item);
                            if (fieldsValue is System.Collections.IDictionary dictField)
                            {
                                foreach (System.Collections.DictionaryEntry kv in dictField)
                                {
                                    // These keys are only lower-cased, not stripped, so
                                    // "Memory_Id" matches but "memory-id" does not.
                                    var key = kv.Key?.ToString()?.ToLowerInvariant();
                                    if (key == "memory_id" || key == "memoryid")
                                    {
                                        var val = kv.Value?.ToString();
                                        if (!string.IsNullOrEmpty(val)) sampleIds.Add(val);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Finding no samples is treated as nothing to clean, and the method returns true.
            if (sampleIds.Count == 0)
            {
                logCallback?.Invoke("ℹ️ 预检无样本或未解析到 memory_id，跳过清理");
                return true;
            }

            // Cleanup runs only when every sample is 32 characters long with no hyphen. A single
            // hyphenated UUID among the samples, such as "3f2a…-…", skips cleanup entirely.
            var hasInvalid = sampleIds.All(mid => mid.Length == 32 && !mid.Contains('-'));

            // Any sample whose length is not 32 makes hasInvalid false, hyphen or not. For
            // example, one 20-character id among the samples skips cleanup and returns true here.
            if (!hasInvalid)
            {
                logCallback?.Invoke("✅ 预检通过：存在 UUID 样本，无需首问前清理");
                return true;
            }

            // Duplicate and blank IDs are removed, so each memory_id gets only one delete.
            var distinctIds = sampleIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray();
            logCallback?.Invoke($"🧪 预检发现仅32-hex样本 {distinctIds.Length} 个，执行定向清理...");

            // Each delete filters on the memory_id string field, not on the primary key, so every
            // record sharing that memory_id is removed.
            foreach (var mid in distinctIds)
            {
                try
                {
                    // The value is escaped before being placed in double quotes in the filter. A
                    // failed delete is ignored and the remaining deletes continue.
                    await collection.DeleteAsync($"memory_id == \"{EscapeFilterValue(mid)}\"");
                }
                catch
                {
                }
            }

            // The flush and then the reload make the deletions visible to later queries. Failures
            // in either are ignored, and the method still reports true.
            try
            {
                await collection.FlushAsync();
            }
            catch
            {
            }

            try
            {
                await collection.LoadAsync();
            }
            catch
            {
            }

            logCallback?.Invoke("✅ 预检清理完成");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("预检清理异常: {0}", ex.Message);
            // Only errors outside the inner try blocks reach this catch and give false, for
            // example one thrown while getting the collection reference.
            return false;
        }
    }

    /// <summary>
    /// 转义过滤表达式中的字符串值
    /// </summary>
    private static string EscapeFilterValue(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// 获取现有集合的向量数量
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>向量数量</returns>
    public async Task<long> GetExistingCollectionVectorCount(string collectionName)
    {
        var milvusClient = await CreateMilvusClientAsync();
        if (milvusClient != null)
        {
            try
            {
                // 尝试获取集合引用并查询现有数量
                var collection = milvusClient.GetCollection(collectionName);
                _logger.LogDebug("现有集合 {Collection} 向量数量查询", collectionName);
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "获取集合向量数量失败: {Collection}", collectionName);
                return 0;
            }
        }

        // 如果Milvus客户端创建失败，尝试使用WSL检查
        try
        {
            var (exists, _, _) = await _wslService.CheckCollectionStatus(collectionName);

            if (exists)
            {
                _logger.LogDebug("现有集合 {Collection} 向量数量查询（WSL方式）", collectionName);
                return 0;
            }
            else
            {
                _logger.LogDebug("集合 {Collection} 不存在，向量数量: 0", collectionName);
                return 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "集合状态检查失败: {Collection}", collectionName);
            return 0;
        }
    }

    /// <summary>
    /// 创建新集合
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否创建成功</returns>
    public async Task<bool> CreateCollection(string collectionName)
    {
        // Creation goes through WSL YAML initialisation with the current _config, the same call
        // CheckCollectionInitialized makes. Only a positive result counts as success.
        _logger.LogInformation("尝试通过CollectionManagerAgent创建集合: {Collection}", collectionName);
        var (pattern, compressedYaml) =
            CommonUtils.GetEasyEmbedYaml(_config.Host, _config.Port, _config.Mirrors, collectionName);
        var result = await _wslService.InitCollectionViaYaml(collectionName, _config.Host, _config.Port, pattern,
            compressedYaml); // 拉起ai_chat_memory容器
        return result > 0;
    }

    /// <summary>
    /// 检查并重新连接集合 - 尝试恢复与集合的连接
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否成功重新连接</returns>
    public async Task<bool> RefreshCollectionConnection(string collectionName)
    {
        _logger.LogInformation("检查并重新连接集合: {Collection}", collectionName);

        // 尝试重新创建Milvus客户端并重新获取集合
        var milvusClient = await CreateMilvusClientAsync();
        // A client load is tried first. When there is no client or the load fails, the method
        // checks the collection through WSL and initialises it with YAML if it does not exist.
        if (milvusClient != null)
        {
            try
            {
                var collection = milvusClient.GetCollection(collectionName);
                await collection.LoadAsync();
                _logger.LogInformation("成功重新连接并加载集合: {Collection}", collectionName);
                // True on this path means the collection was loaded through a client.
                return true;
            }
            catch (Exception ex)
            {
                // A failed load does not return. Control falls through to the WSL check below.
                _logger.LogWarning(ex, "重新连接集合失败: {Collection}", collectionName);
            }
        }

        // 如果Milvus客户端创建失败，尝试使用WSL检查
        try
        {
            var (exists, _, _) = await _wslService.CheckCollectionStatus(collectionName);
            if (exists)
            {
                _logger.LogInformation("通过WSL检查确认集合存在: {Collection}", collectionName);
                // Existence alone counts as reconnected here. Nothing is loaded on this path.
                return true;
            }
            else
            {
                _logger.LogInformation("集合 {Collection} 不存在，创建新集合", collectionName);
                // 尝试重新初始化集合
                var (pattern, compressedYaml) =
                    CommonUtils.GetEasyEmbedYaml(_config.Host, _config.Port, _config.Mirrors, collectionName);
                var result = await _wslService.InitCollectionViaYaml(collectionName, _config.Host, _config.Port,
                    pattern, compressedYaml);
                // As in CreateCollection, only a positive result from InitCollectionViaYaml gives
                // true.
                return result > 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "重新连接集合失败: {Collection}", collectionName);
            return false;
        }
    }

    /// <summary>
    /// 清理集合中的所有数据 - 用于重试前清理，删除所有无效的vectorId
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否清理成功</returns>
    public async Task<bool> CleanupCollectionAsync(string collectionName)
    {
        // Cleans in stages. With a client, it queries all rows and deletes those whose id or
        // memory_id passes IsInvalidVectorId. If nothing matched, it deletes a set of fixed
        // memory_id prefixes, then flushes, reloads and counts. Without a client, or when both
        // client stages fail, it checks the collection through WSL and may remove unreadable
        // segment files. No path returns false.
        _logger.LogInformation("开始清理集合数据: {Collection}", collectionName);

        // 尝试使用Milvus客户端清理
        var milvusClient = await CreateMilvusClientAsync();
        if (milvusClient != null)
        {
            try
            {
                var collection = milvusClient.GetCollection(collectionName);

                // 使用 Query 获取集合中的所有记录的 ID（显式指定主键字段）
                var queryParams = new QueryParameters();
                // Values from both the id column and the memory_id column are tested below.
                queryParams.OutputFields.Add("id");
                queryParams.OutputFields.Add("memory_id");

                // 显式指定主键字段为 "id"
                var queryResult = await collection.QueryAsync("id != 0", queryParams);

                // deletedCount counts deletes that did not throw. invalidIdCount counts every
                // value that matched IsInvalidVectorId. The prefix stage runs only when both are
                // still 0.
                var deletedCount = 0;
                var invalidIdCount = 0;

                // QueryResults 没有 Fields 属性或 TryGetValue 方法
                // 我们需要使用反射或直接访问内部结构

                // 尝试通过反射访问查询结果中的字段数据
                var resultType = queryResult.GetType();
                // As in PreflightCleanupIfInvalidIdsAsync, field data is read by reflection
                // through a "Fields" dictionary. If that property is missing, no per-id deletion
                // happens.
                var fieldsProperty = resultType.GetProperty("Fields");
                var fieldsObj = fieldsProperty?.GetValue(queryResult);
                if (fieldsObj is System.Collections.IDictionary fieldsDict)
                {
                    foreach (var key in fieldsDict.Keys)
                    {
                        var keyStr = key?.ToString() ?? string.Empty;
                        // Keys are compared case-insensitively, so "ID" and "Memory_Id" also
                        // match.
                        if (keyStr.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                            keyStr.Equals("memory_id", StringComparison.OrdinalIgnoreCase))
                        {
                            if (fieldsDict[key ?? string.Empty] is System.Collections.IEnumerable idList)
                            {
                                foreach (var value in idList)
                                {
                                    {
                                        // Values from the id column are tested too, but the delete
                                        // expression below always filters on memory_id.
                                        var memoryId = value?.ToString();

                                        // 检测无效的ID（包含32位随机字符的UUID）
                                        if (!string.IsNullOrWhiteSpace(memoryId) &&
                                            IsInvalidVectorId(memoryId))
                                        {
                                            invalidIdCount++;

                                            // 安全删除：使用字符串字段 "memory_id" 构建删除表达式
                                            try
                                            {
                                                // Escaping backslashes and double quotes keeps the
                                                // value inside the quoted filter string. For
                                                // example, ab"c becomes ab\"c.
                                                string deleteExpr = $"memory_id == \"{EscapeFilterValue(memoryId)}\"";
                                                await collection.DeleteAsync(deleteExpr);
                                                // Incremented only when DeleteAsync returns without
                                                // throwing.
                                                deletedCount++;
                                                _logger.LogDebug("已删除无效ID: {MemoryId}", memoryId);
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.LogWarning(ex, "删除记录失败 {MemoryId}: {Message}",
                                                    memoryId, ex.Message);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // 如果正常查询失败或因为无效数据导致异常，检查是否存在因WSL传输截断而无法解析的数据
                if (deletedCount == 0 && invalidIdCount == 0)
                {
                    try
                    {
                        // 执行一次最激进的清理：检测完全损坏的记录
                        var collectionCheck = await milvusClient.GetCollectionWithSchemaAsync(collectionName, true);
                        // The schema is fetched only to log its field count. It does not affect
                        // which records are deleted.
                        if (collectionCheck != null)
                        {
                            _logger.LogDebug("集合有 {0} 个字段 schema", collectionCheck.Fields.Count);
                        }

                        // 尝试删除明显存在问题的记录，如 UUID 包含特殊字符的数据
                        var corruptedPatterns = new[]
                        {
                            "0-0-0-0-", // 可能的损坏UUID格式
                            "invalid_", // 明确的无效前缀
                            "test_", // 测试数据
                            "bad_", // 明确的坏数据前缀
                            "memory_id_" // 常见损坏模式
                        };

                        foreach (var pattern in corruptedPatterns)
                        {
                            // Each prefix is deleted separately, so one failing pattern does not
                            // stop the others.
                            try
                            {
                                // This is a prefix match: "test_%" removes every memory_id that
                                // starts with "test_".
                                var deleteExpr = $"memory_id like \"{pattern}%\"";
                                await collection.DeleteAsync(deleteExpr);
                                _logger.LogDebug("已清理疑似损坏记录模式: {Pattern}", pattern);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug(ex, "清理模式失败 {Pattern}: {Message}", pattern, ex.Message);
                            }
                        }

                        _logger.LogInformation("完成损坏数据模式清理");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "损坏数据扫描失败");
                    }
                }

                // 执行flush操作确保数据一致性
                await collection.FlushAsync();
                // The flush writes the deletions out before the reload, so CountAsync below runs
                // on the reloaded collection.
                await collection.LoadAsync();

                // Query API 不返回 info 属性，改用计数方式
                var stats = await collection.CountAsync();
                // Total is the row count from the first query. Remaining comes from CountAsync
                // after the reload.
                _logger.LogInformation("集合清理完成: 总记录 {Total}, 删除 {Deleted}, 无效ID {InvalidId}, 剩余 {Remaining}",
                    queryResult.Count, deletedCount, invalidIdCount, stats);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure above falls back to a plain flush and reload. This still returns
                // true when those two succeed.
                _logger.LogWarning(ex, "集合清理过程中发生异常");

                // 在发生异常的情况下，尝试更基础的清理
                try
                {
                    // A new collection reference is taken because the one declared in the try
                    // block is out of scope in this catch.
                    var collection = milvusClient.GetCollection(collectionName);
                    await collection.FlushAsync();
                    await collection.LoadAsync();
                    _logger.LogInformation("基础清理完成");
                    return true;
                }
                catch (Exception flushEx)
                {
                    // If the basic flush and load also fail, the method continues to the WSL stage
                    // instead of returning.
                    _logger.LogWarning(flushEx, "基础清理也失败");
                }
            }
        }

        // This is reached when no client could be created, or when both the full cleanup and the
        // basic fallback failed.
        _logger.LogInformation("集合清理完成（无需同步数据更新）: {Collection}", collectionName);

        // 如果Milvus客户端创建失败，尝试使用WSL检查并处理
        try
        {
            // The status check gives existence, the size in bytes and metaDir. metaDir is used as
            // the volume directory name in the command below.
            var (exists, sizeBytes, metaDir) = await _wslService.CheckCollectionStatus(collectionName);

            if (exists)
            {
                _logger.LogInformation("WSL检查显示集合存在且 {Size} 字节，尝试删除特定损坏记录", sizeBytes);

                // 尝试删除可能有问题的记录，根本问题是存在无法访问的文件
                if (!string.IsNullOrEmpty(metaDir))
                {
                    // Each single quote in metaDir becomes '\'' so the value can sit inside a
                    // single-quoted shell string. For example, a'b becomes a'\''b.
                    var quotedMetaDir = metaDir.Replace("'", "'\\''");
                    // The command removes at most five "*.seg.json" files that the shell user
                    // cannot read. find selects them with "! -readable", head -5 caps the list,
                    // and xargs rm -f deletes them.
                    var deleteDataFilesCommand =
                        $"cd '/var/lib/docker/volumes/{quotedMetaDir}/_data' && find . -name '*.seg.json' -type f ! -readable | head -5 | xargs rm -f";
                    var result = await _wslService.ExecuteCommandAsync(deleteDataFilesCommand);
                    _logger.LogInformation("删除特定分片文件结果: {Result}", result);
                }

                // Both branches return true, whatever the command produced.
                return true;
            }
            else
            {
                _logger.LogInformation("集合 {Collection} 不存在，可以安全跳过清理", collectionName);
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "清理集合失败，返回默认值: {Collection}", collectionName);
            return true; // 清理失败时也返回成功，让调用方继续
        }
    }

    /// <summary>
    /// 检测是否为无效的vectorId（32位随机UUID格式）
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <returns>是否为无效ID</returns>
    private bool IsInvalidVectorId(string memoryId)
    {
        // Null, empty or whitespace input is never reported as invalid.
        if (string.IsNullOrWhiteSpace(memoryId))
            return false;

        // 极宽松条件：只检测明显有问题的数据
        // 检查是否为32字符hex字符串且不包含连字符（可能的损坏UUID格式）
        var isPotentiallyCorruptedUuid = memoryId.Length == 32 &&
                                         !memoryId.Contains('-') &&
                                         char.IsLetterOrDigit(memoryId[0]);

        // Only length, the absence of a hyphen and a letter-or-digit first character are checked.
        // Other characters are not checked to be hex. A 36-character hyphenated UUID is never
        // flagged, and neither is a 32-character id starting with '_'.
        return isPotentiallyCorruptedUuid;
    }

    /// <summary>
    /// 根据ID搜索相似的向量片段
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="topK">返回结果数量</param>
    /// <param name="vectorId">查询的向量ID</param>
    /// <returns>搜索结果</returns>
    public async Task<VectorSearchResult[]> SearchByIdAsync(string? collectionName, int topK, ulong vectorId)
    {
        // A null or empty collection name returns an empty result without creating a client.
        if (string.IsNullOrEmpty(collectionName))
        {
            _logger.LogWarning("集合名称为空，无法执行ID搜索");
            return [];
        }

        // The query filter is an equality on the id field, with vectorId written as a decimal
        // number. Only the id field is requested, so each result's Fields holds just id.
        var milvusClient = await CreateMilvusClientAsync();
        if (milvusClient != null)
        {
            try
            {
                _logger.LogInformation("执行Milvus ID搜索: {Collection}, vectorId={VectorId}", collectionName, vectorId);

                var collection = milvusClient.GetCollection(collectionName);

                // 构建查询参数
                var queryParams = new QueryParameters();
                queryParams.OutputFields.Add("id");
                queryParams.Limit = (int)topK;

                // 执行查询 - 使用主键字段 "id" 而不是 "Id"
                var queryResult = await collection.QueryAsync($"id == {vectorId}", queryParams);
                var results = queryResult
                    .Select(dict => new VectorSearchResult { Fields = dict! })
                    .ToArray();

                return results;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "执行Milvus ID搜索失败");
                return [];
            }
        }

        _logger.LogWarning("无法创建MilvusClient进行ID搜索");
        // Reached only when no client was created. Unlike the string-ip overload, this overload
        // has no WSL fallback.
        return [];
    }

    /// <summary>
    /// Virtual so a derived class can report a different mode. This implementation returns a fixed
    /// description.
    /// </summary>
    public virtual string GetStorageMode()
    {
        return "WSL directory storage";
    }
}
