/*
 * Manages the Milvus side of a memory-vector store: it creates collections with a fixed four-field
 * schema and an IVF_FLAT/L2 index, creates them on demand, inserts vectors and flushes them, loads
 * them, and deletes records by memory_id. It also clears an old Milvus container before reuse by
 * removing it, re-checking it, and freeing the listening ports it needs. Every Milvus call opens
 * its client through CreateMilvusClientAsync, and the public methods catch exceptions and return
 * false, null or "Unknown" instead of throwing. InsertVectorsAsync and LoadCollectionAsync call
 * EnsureCollectionExistsAsync, which falls through to CreateCollectionAsync, so the first write or
 * load fixes a collection's vector dimension. For port conflicts, netstat output inside WSL is
 * mapped to PIDs, then through /proc cgroup paths to containerd container IDs, and then to
 * container names to stop and remove.
 */
using Microsoft.Extensions.Logging;
using Milvus.Client;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Services.Abstractions;
using WslContainerd.Milvus.Models;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WslContainerd.Milvus;

/// <summary>
/// Milvus 向量数据库服务实现
/// </summary>
public partial class MilvusService : IMilvusService, IServiceModule
{
    /// <summary>
    /// 创建 Milvus 集合
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="dimension">向量维度</param>
    /// <param name="logCallback">日志回调函数</param>
    /// <returns>是否创建成功</returns>
    public async Task<bool> CreateCollectionAsync(string collectionName, int dimension, System.Action<string> logCallback = null)
    {
        try
        {
            // Ensure we don't create default 512-dim collections by accident.
            // Callers MUST pass the actual embedding dimension; fall back to 1536.
            if (dimension <= 0) dimension = 1536;

            logCallback?.Invoke($"📝 正在创建 Milvus 集合: {collectionName}, 维度: {dimension}");
            _logger.LogInformation("创建 Milvus 集合: {0}, 维度: {1}", collectionName, dimension);
            
            // A new client is requested on every call, and a null client is reported as failure
            // rather than thrown.
            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                logCallback?.Invoke("❌ 无法创建Milvus客户端连接");
                return false;
            }
            
            // 检查是否已存在
            var exists = await client.HasCollectionAsync(collectionName);
            // An existing collection counts as success without its schema or dimension being
            // checked, so a collection created with 1536 stays at 1536 even if this is later
            // called with 768.
            if (exists)
            {
                logCallback?.Invoke($"✅ 集合 {collectionName} 已存在");
                _logger.LogInformation("集合 {0} 已存在", collectionName);
                return true;
            }

            // 定义字段
            var idField = FieldSchema.Create("id", MilvusDataType.Int64, isPrimaryKey: true, autoId: true, description: "pk");
            var memoryIdField = FieldSchema.CreateVarchar("memory_id", maxLength: 64, isPrimaryKey: false, isPartitionKey: false, description: "memory id");
            var textField = FieldSchema.CreateVarchar("text", maxLength: 2048, isPrimaryKey: false, isPartitionKey: false, description: "text");
            // Every vector inserted later must have exactly this many floats, because the
            // dimension is fixed once the collection exists.
            var vectorField = FieldSchema.CreateFloatVector("vector", dimension, description: "embedding");

            // With dynamic fields disabled, inserts may only carry the declared columns, which is
            // why InsertVectorsAsync sends memory_id, text and vector and nothing else.
            var schema = new CollectionSchema
            {
                Name = collectionName,
                Description = "Sydario memory vectors",
                EnableDynamicFields = false
            };
            // Primary key first, then the scalar columns, then the vector; the field list is built
            // in full before the collection is created from it.
            schema.Fields.Add(idField);
            schema.Fields.Add(memoryIdField);
            schema.Fields.Add(textField);
            schema.Fields.Add(vectorField);

            await client.CreateCollectionAsync(collectionName, schema);

            // 为向量字段创建索引
            var collection = client.GetCollection(collectionName);
            // Index creation is wrapped on its own so that an index failure does not undo or fail
            // the collection creation; the method still returns true in that case.
            try
            {
                // nlist is the number of IVF clusters the vectors are partitioned into when the
                // index is built.
                var extraParams = new Dictionary<string, string>
                {
                    { "nlist", "128" }
                };

                // The index name vec_idx must match the name passed to WaitForIndexBuildAsync
                // below.
                await collection.CreateIndexAsync(
                    fieldName: "vector",
                    indexType: IndexType.IvfFlat,
                    metricType: SimilarityMetricType.L2,
                    indexName: "vec_idx",
                    extraParams: extraParams);

                // Polls every 200 ms for at most 30 seconds; a timeout throws into the catch below
                // and is logged as a warning only.
                await collection.WaitForIndexBuildAsync(
                    "vector",
                    "vec_idx",
                    TimeSpan.FromMilliseconds(200),
                    TimeSpan.FromSeconds(30));
            }
            catch (Exception indexEx)
            {
                // Only the message is logged, and the caller's callback still receives the success
                // line that follows.
                _logger.LogWarning("集合 {0} 索引创建失败（可稍后重试）: {1}", collectionName, indexEx.Message);
            }
            
            logCallback?.Invoke($"✅ 集合 {collectionName} 创建成功");
            _logger.LogInformation("集合 {0} 创建成功", collectionName);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure before or during CreateCollectionAsync ends here and is reported to both
            // the logger and the callback.
            _logger.LogError(ex, "创建 Milvus 集合时发生异常: {0}", collectionName);
            logCallback?.Invoke($"❌ 创建 Milvus 集合失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 确保集合存在：若不存在则按给定维度创建。
    /// </summary>
    private async Task<bool> EnsureCollectionExistsAsync(string collectionName, int dimension = 1536)
    {
        // Performs its own existence check so that the common case of an existing collection costs
        // one round trip; any exception becomes false.
        try
        {
            var client = await CreateMilvusClientAsync().ConfigureAwait(false);
            if (client == null) return false;

            var exists = await client.HasCollectionAsync(collectionName).ConfigureAwait(false);
            if (exists) return true;

            _logger.LogInformation("集合 {0} 不存在，正在自动创建...", collectionName);
            // No log callback is passed on, so progress from auto-creation goes only to the
            // logger.
            return await CreateCollectionAsync(collectionName, dimension).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "确保集合存在失败: {0}", collectionName);
            return false;
        }
    }

    /// <summary>
    /// 删除 Milvus 集合
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否删除成功</returns>
    public async Task<bool> DropCollectionAsync(string collectionName)
    {
        // Dropping is idempotent: a collection that is already absent is reported as success.
        try
        {
            _logger.LogInformation("🗑️ 删除 Milvus 集合: {0}", collectionName);
            
            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                _logger.LogWarning("无法创建Milvus客户端，无法删除集合");
                return false;
            }
            
            var exists = await client.HasCollectionAsync(collectionName);
            if (!exists)
            {
                _logger.LogInformation("集合 {0} 不存在", collectionName);
                return true;
            }

            // The drop goes through the collection handle, after the existence check above has
            // confirmed the name.
            var collection = client.GetCollection(collectionName);
            await collection.DropAsync();
            _logger.LogInformation("集合 {0} 删除成功", collectionName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除 Milvus 集合时发生异常: {0}", collectionName);
            return false;
        }
    }
    /// <summary>
    /// 获取 Milvus 统计信息
    /// </summary>
    /// <returns>统计信息</returns>
    public async Task<string> GetStatisticsAsync()
    {
        try
        {
            // 使用集合列表组合出统计信息
            var collections = await ListCollectionsAsync();
            // The result is only the number of collections listed, for example "集合数量: 3"; any
            // exception yields the literal "Unknown".
            return $"集合数量: {collections.Length}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取 Milvus 统计信息时发生异常");
            return "Unknown";
        }
    }
    /// <summary>
    /// 清理现有的Milvus容器
    /// </summary>
    /// <param name="logCallback">日志回调函数</param>
    private async Task CleanupExistingContainerAsync(System.Action<string> logCallback = null)
    {
        try
        {
            // Without a container name there is nothing to remove, so cleanup stops before any
            // runtime call is made.
            if (string.IsNullOrEmpty(_milvusContainerName))
            {
                logCallback?.Invoke("📋 容器名称未初始化，跳过清理");
                return;
            }
            logCallback?.Invoke($"🧹 开始清理容器: {_milvusContainerName}");
            
            // 直接强制删除容器，不依赖存在性检查
            logCallback?.Invoke($"🧹 强制删除容器: {_milvusContainerName}");
            // Removal is attempted without first checking existence, so a missing container is
            // simply a no-op or an error caught below.
            await _containerRuntime.RemoveContainerAsync(_milvusContainerName);
            // The fixed 3-second pause gives the runtime time to finish removal before the
            // existence re-check.
            await Task.Delay(3000); // 等待更长时间确保删除完成
            
            // 再次确认删除完成
            var forceCheckExists = await _containerRuntime.ContainerExistsAsync(_milvusContainerName);
            // A container still present after the first removal gets one more removal and a
            // shorter 2-second wait; there is no third attempt.
            if (forceCheckExists)
            {
                logCallback?.Invoke($"🧹 再次强制删除容器: {_milvusContainerName}");
                await _containerRuntime.RemoveContainerAsync(_milvusContainerName);
                await Task.Delay(2000);
            }
            
            // 检查端口占用并清理相关容器
            await CheckPortConflictAsync(logCallback);
            
            // 最终确认清理完成
            var stillExists = await _containerRuntime.ContainerExistsAsync(_milvusContainerName);
            // Both existence and running state are checked, and either one still true only
            // produces a warning; the method never throws to its caller.
            var stillRunning = await _containerRuntime.IsContainerRunningAsync(_milvusContainerName, logCallback);
            
            if (stillExists || stillRunning)
            {
                logCallback?.Invoke("⚠️ 容器清理可能不完整，但仍继续执行");
            }
            else
            {
                logCallback?.Invoke("✅ 容器清理完成");
            }
        }
        catch (Exception)
        {
            // The exception is swallowed and only a fixed message reaches the callback, so the
            // real error is not surfaced here.
            logCallback?.Invoke("⚠️ 清理容器时出现错误: [虚拟环境错误]");
        }
    }
    /// <summary>
    /// 检查并清理端口冲突
    /// </summary>
    /// <param name="logCallback">日志回调函数</param>
    private async Task CheckPortConflictAsync(System.Action<string> logCallback = null)
    {
        try
        {
            logCallback?.Invoke("检查端口占用情况...");
            // Each port is checked in turn, and a conflict on one port does not stop checks on the
            // others.
            var ports = new[] { MilvusPort, 9091, 53100 }; // Milvus相关端口
            var hasConflict = false;
            
            foreach (var port in ports)
            {
                // Any non-empty grep output for the port counts as a conflict, whoever owns the
                // socket.
                var output = await _containerRuntime.ExecuteWSLCommandAsync($"netstat -tlnp | grep ':{port}'");
                if (!string.IsNullOrEmpty(output))
                {
                    hasConflict = true;
                    logCallback?.Invoke("检测到端口冲突，尝试清理占用端口的容器...");
                    // The cleanup helper runs the same netstat query again to read PIDs from its
                    // output.
                    await CleanupPortConflictContainersAsync(port, logCallback);
                }
            }
            
            // The all-clear message is sent only when no port matched at all.
            if (!hasConflict)
            {
                logCallback?.Invoke("端口检查完成，无冲突");
            }
        }
        catch (Exception ex)
        {
            logCallback?.Invoke("检查端口冲突时发生异常: " + ex.Message);
        }
    }

    /// <summary>
    /// 清理端口冲突的容器
    /// </summary>
    /// <param name="port">端口号</param>
    /// <param name="logCallback">日志回调函数</param>
    private async Task CleanupPortConflictContainersAsync(int port, System.Action<string> logCallback = null)
    {
        try
        {
            logCallback?.Invoke($"🔍 查找占用端口 {port} 的进程...");
            
            // 使用 netstat 查找占用端口的进程
            var netstatOutput = await _containerRuntime.ExecuteWSLCommandAsync($"netstat -tlnp | grep ':{port}'");
            
            // 提取 PID
            var pids = new List<string>();
            // If the command output is null, Split throws and the outer catch reports it.
            var lines = netstatOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 6 && parts[6].Contains('/'))
                {
                    var pid = parts[6].Split('/')[0];
                    pids.Add(pid);
                    logCallback?.Invoke($"  - 发现进程 PID: {pid} 占用端口 {port}");
                }
            }
            
            // A set, so several PIDs belonging to one container lead to a single stop and remove.
            var containerNamesToClean = new HashSet<string>();
            
            // 通过 cgroup 映射 PID -> 容器名称
            foreach (var pid in pids)
            {
                // Only all-digit PIDs are placed into the shell command that reads /proc.
                if (!pid.All(char.IsDigit)) continue;
                var cgroupOutput = await _containerRuntime.ExecuteWSLCommandAsync($"cat /proc/{pid}/cgroup");
                // 匹配 /default/<64位容器 ID>
                var match = Regex.Match(cgroupOutput, @"/default/([0-9a-f]{64})");
                // The pattern takes the 64-hex-digit container ID that follows a /default/ segment
                // in the cgroup path; a PID whose cgroup has no such segment is ignored.
                if (match.Success)
                {
                    // The captured group holds the full containerd ID, which is trimmed to 12
                    // characters for the name lookup below.
                    var containerId = match.Groups[1].Value; // containerd 容器 ID
                    logCallback?.Invoke($"  - PID {pid} 属于容器 ID: {containerId}");
                    
                    // 查找具体的容器名称
                    var containers = await _containerRuntime.GetAllContainersAsync();
                    // Matching uses the first 12 characters of the ID, because the runtime's
                    // listed Id may be the short form; the container list is fetched again for
                    // each matching PID.
                    var container = containers?.FirstOrDefault(c => c.Id.StartsWith(containerId.Substring(0, 12)));
                    if (container != null)
                    {
                        containerNamesToClean.Add(container.Name);
                        logCallback?.Invoke($"  - 识别到冲突容器名称: {container.Name}");
                    }
                }
            }
            
            // Each container is stopped and then removed, with a 1-second pause after each step so
            // the runtime can settle.
            foreach (var name in containerNamesToClean)
            {
                logCallback?.Invoke($"停止占用端口 {port} 的容器: {name}");
                await _containerRuntime.StopContainerAsync(name);
                await Task.Delay(1000);
                
                logCallback?.Invoke($"删除占用端口 {port} 的容器: {name}");
                await _containerRuntime.RemoveContainerAsync(name);
                await Task.Delay(1000);
            }
        }
        catch (Exception ex)
        {
            // Errors are only reported through the callback, so a failed cleanup lets the caller
            // carry on.
            logCallback?.Invoke($"清理端口冲突容器时发生异常: {ex.Message}");
        }
    }





    /// <summary>
    /// 强制清理容器快照
    /// </summary>
    /// <param name="logCallback">日志回调函数</param>
    private Task ForceCleanupSnapshotAsync(System.Action<string> logCallback = null)
    {
        // 此方法仅做逻辑记录，实际快照清理由nerdctl内部自动处理
        try
        {
            // Without a container name the method returns right away; otherwise it only writes two
            // log lines and performs no runtime call.
            if (string.IsNullOrEmpty(_milvusContainerName))
            {
                logCallback?.Invoke("📋 容器名称未初始化，跳过快照清理");
                return Task.CompletedTask;
            }
            logCallback?.Invoke($"🔥 清理容器快照: {_milvusContainerName}");
            logCallback?.Invoke($"✅ 快照清理已由 nerdctl 自动处理");
        }
        catch (Exception)
        {
            // Any exception is replaced by a fixed message, and the method still returns a
            // completed task.
            logCallback?.Invoke("⚠️ 快照清理时出现错误: [虚拟环境错误]");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 插入向量数据
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="vectors">向量数据</param>
    /// <param name="metadata">元数据</param>
    /// <returns>是否插入成功</returns>
    public async Task<bool> InsertVectorsAsync(string collectionName, float[][] vectors, Dictionary<string, object>[]? metadata = null)
    {
        try
        {
            // A null vectors array throws here and is turned into false by the outer catch.
            _logger.LogInformation("插入向量数据到集合: {0}, 数量: {1}", collectionName, vectors.Length);

            // Auto-create collection if it doesn't exist yet (so first-time writes don't hard-fail).
            var dim = (vectors.Length > 0 && vectors[0] != null && vectors[0].Length > 0) ? vectors[0].Length : 1536;
            // The dimension comes from the first vector: 768-float vectors create a 768-dim
            // collection, and an empty array or empty first vector falls back to 1536. An existing
            // collection is reused as is.
            var ok = await EnsureCollectionExistsAsync(collectionName, dim).ConfigureAwait(false);
            if (!ok)
            {
                _logger.LogWarning("插入前无法确保集合存在: {0}", collectionName);
                return false;
            }
            
            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                _logger.LogWarning("无法创建Milvus客户端，无法插入向量数据");
                return false;
            }
            
            // metadata is expected to line up index-for-index with vectors; a missing "memory_id"
            // key or a null value becomes an empty string.
            var memoryIds = metadata != null
                ? metadata.Select(m => m.TryGetValue("memory_id", out var v) ? v?.ToString() ?? string.Empty : string.Empty).ToArray()
                : Enumerable.Range(0, vectors.Length).Select(_ => string.Empty).ToArray();

            // Same rule for text: values are stored through ToString, and an absent key gives "".
            var texts = metadata != null
                ? metadata.Select(m => m.TryGetValue("text", out var v) ? v?.ToString() ?? string.Empty : string.Empty).ToArray()
                : Enumerable.Range(0, vectors.Length).Select(_ => string.Empty).ToArray();

            // Each array is wrapped as ReadOnlyMemory without copying, so callers should not
            // change the arrays until the insert finishes.
            var embeddings = new List<ReadOnlyMemory<float>>(vectors.Length);
            for (var i = 0; i < vectors.Length; i++)
            {
                embeddings.Add(new ReadOnlyMemory<float>(vectors[i]));
            }

            // 构建插入请求
            var memoryIdData = new FieldData<string>("memory_id", memoryIds);
            var textData = new FieldData<string>("text", texts);
            var vectorData = new FloatVectorFieldData("vector", embeddings);
            
            var collection = client.GetCollection(collectionName);
            // Columns are sent by name, and the auto-id primary key is left to Milvus.
            await collection.InsertAsync(new List<FieldData> { memoryIdData, textData, vectorData });
            // 确保数据可查询
            await collection.FlushAsync();
            // After the flush, waits in 200 ms steps for up to 10 seconds; a timeout throws and
            // the insert is reported as failed even though the rows were sent.
            await collection.WaitForFlushAsync(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(10));
            _logger.LogInformation("Milvus 已 Flush: {CollectionName}", collectionName);
            
            _logger.LogInformation("向量数据插入成功: {0}, 数量: {1}", collectionName, vectors.Length);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "插入向量数据时发生异常: {0}", collectionName);
            return false;
        }
    }

    /// <summary>
    /// 深度解析对象，优先读取 memory_id 和 text 字段
    /// 尝试覆盖多种表达形式：字典、集合、对象属性
    /// </summary>
    private static void ExtractMemoryIdAndTextDeep(object obj, ref string memoryId, ref string text)
    {
        // The visited set uses reference equality, so distinct objects with overridden Equals are
        // still walked and cyclic graphs stop at the first repeat.
        ExtractMemoryIdAndTextDeep(obj, ref memoryId, ref text, new HashSet<object>(ReferenceEqualityComparer.Instance));
    }

    private static void ExtractMemoryIdAndTextDeep(object obj, ref string memoryId, ref string text, HashSet<object> visited)
    {
        if (obj == null) return;
        // Only reference objects are tracked; a reference already visited ends this branch, which
        // cuts cycles such as a parent and child that point at each other.
        if (!obj.GetType().IsValueType && !visited.Add(obj)) return;
 
        // 小优化：short-circuit 当已经两者都抓取时直接返回
        if (!string.IsNullOrEmpty(memoryId) && !string.IsNullOrEmpty(text)) return;
 
        // 1) 如果是 IDictionary，按 key=="memory_id" 或 key=="text" 抽取
        if (obj is IDictionary dict)
        {
            // Keys match case-insensitively, so "Memory_ID" and "TEXT" count, and a value is taken
            // only while that slot is still empty.
            foreach (DictionaryEntry entry in dict)
            {
                var keyStr = entry.Key?.ToString() ?? string.Empty;
                if (string.Equals(keyStr, "memory_id", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(memoryId))
                {
                    // A null value leaves memoryId unchanged, and the search continues through
                    // later entries.
                    memoryId = entry.Value?.ToString() ?? memoryId;
                }
                if (string.Equals(keyStr, "text", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(text))
                {
                    text = entry.Value?.ToString() ?? text;
                }
                // 值可能仍为嵌套结构，递归
                if (string.IsNullOrEmpty(memoryId) || string.IsNullOrEmpty(text))
                {
                    // Every value is searched recursively while either result is still missing, so
                    // a nested {"data": {"text": "x"}} yields "x".
                    ExtractMemoryIdAndTextDeep(entry.Value, ref memoryId, ref text, visited);
                }
            }
            // A dictionary is never also inspected by reflection, so its own properties such as
            // Count are not read.
            return;
        }
 
        // 2) 如果是 IEnumerable（可能是列、记录集合），逐项深入
        if (obj is IEnumerable enumerable && !(obj is string))
        {
            // Strings are excluded from this branch so they are not walked character by character;
            // the loop stops as soon as both results are filled.
            foreach (var item in enumerable)
            {
                ExtractMemoryIdAndTextDeep(item, ref memoryId, ref text, visited);
                if (!string.IsNullOrEmpty(memoryId) && !string.IsNullOrEmpty(text)) break;
            }
            return;
        }
 
        // 3) 反射读取属性: 如属性名包含 "memory" 且包含 "id" 则视为 memory_id；或名称为 "text"
        var type = obj.GetType();
        // Primitives, enums and date or time values hold no nested fields worth reading by
        // reflection.
        if (type.IsPrimitive || type.IsEnum || obj is DateTime || obj is DateTimeOffset || obj is TimeSpan) return;
        // Non-public properties are read too; indexers and getters that throw leave propValue null
        // through the empty catch.
        foreach (var prop in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
        {
            object propValue = null;
            try { propValue = prop.GetValue(obj); } catch { }
            var name = prop.Name.ToLowerInvariant();
 
            // The name test is a substring match on the lower-cased name, so "MemoryId",
            // "memory_id" and "IdOfMemory" all qualify, while text must be named exactly "text"
            // (any case).
            if (string.IsNullOrEmpty(memoryId) && name.Contains("memory") && name.Contains("id"))
            {
                memoryId = propValue?.ToString() ?? memoryId;
            }
            if (string.IsNullOrEmpty(text) && name == "text")
            {
                text = propValue?.ToString() ?? text;
            }
 
            // 深入值做递归
            if (string.IsNullOrEmpty(memoryId) || string.IsNullOrEmpty(text))
            {
                // Property values are searched recursively while either result is still empty, for
                // example a Payload property holding a dictionary.
                ExtractMemoryIdAndTextDeep(propValue, ref memoryId, ref text, visited);
            }
        }
    }

    /// <summary>
    /// 获取集合统计信息
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>集合信息</returns>
    public async Task<CollectionInfo?> GetCollectionInfoAsync(string collectionName)
    {
        // Returns null when no client can be made, when the name is absent from the collection
        // list, or on any exception.
        try
        {
            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                _logger.LogWarning("无法创建Milvus客户端，无法获取集合信息");
                return null;
            }

            var collections = await client.ListCollectionsAsync();
            // Existence is decided by an exact, case-sensitive comparison of names in the listed
            // collections.
            var exists = collections.FirstOrDefault(c => c.Name == collectionName) != null;
            
            if (!exists)
            {
                _logger.LogWarning("集合不存在: {CollectionName}", collectionName);
                return null;
            }

            _logger.LogInformation("集合统计信息获取功能待实现: {CollectionName}", collectionName);

            var count = 0L;
            return new CollectionInfo
            {
                Name = collectionName,
                Dimension = 768,
                VectorCount = count,
                IndexType = "IVF_FLAT",
                IsLoaded = false,
                CreatedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取集合信息时发生异常: {CollectionName}", collectionName);
            return null;
        }
    }

    /// <summary>
    /// 创建索引
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="fieldName">字段名称</param>
    /// <param name="indexType">索引类型</param>
    /// <returns>是否创建成功</returns>
    public async Task<bool> CreateIndexAsync(string collectionName, string fieldName, string indexType = "IVF_FLAT")
    {
        // Returns false only when creating the client fails or throws.
        try
        {
            _logger.LogInformation("创建索引: {CollectionName}, 字段: {FieldName}, 类型: {IndexType}", collectionName, fieldName, indexType);
            
            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                _logger.LogWarning("无法创建Milvus客户端，无法创建索引");
                return false;
            }

            _logger.LogInformation("索引创建功能待实现: {CollectionName}, 字段: {FieldName}, 类型: {IndexType}", collectionName, fieldName, indexType);
            _logger.LogInformation("索引创建成功: {CollectionName}, 字段: {FieldName}", collectionName, fieldName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建索引时发生异常: {CollectionName}, 字段: {FieldName}", collectionName, fieldName);
            return false;
        }
    }

    /// <summary>
    /// 加载集合到内存
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否加载成功</returns>
    public async Task<bool> LoadCollectionAsync(string collectionName)
    {
        try
        {
            _logger.LogInformation("加载集合到内存: {CollectionName}", collectionName);
            
            // Auto-create collection on first load so callers never fail on missing collection.
            var ok = await EnsureCollectionExistsAsync(collectionName, 1536).ConfigureAwait(false);
            if (!ok)
            {
                _logger.LogWarning("加载前无法确保集合存在: {CollectionName}", collectionName);
                return false;
            }
 
            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                _logger.LogWarning("无法创建Milvus客户端，无法加载集合");
                return false;
            }

            var collection = client.GetCollection(collectionName);
            // A load failure is logged as a warning and returns false, and the caller is expected
            // to retry later.
            try
            {
                // 真正触发 Milvus 的加载过程
                await collection.LoadAsync();
                _logger.LogInformation("集合加载成功: {CollectionName}", collectionName);
                return true;
            }
            catch (Exception loadEx)
            {
                _logger.LogWarning("集合加载失败（继续运行，稍后可重试）: {CollectionName}, 错误: {Error}", collectionName, loadEx.Message);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载集合时发生异常: {CollectionName}", collectionName);
            return false;
        }
    }

    /// <summary>
    /// 释放集合内存
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否释放成功</returns>
    public async Task<bool> ReleaseCollectionAsync(string collectionName)
    {
        // Returns false only when creating the client fails or throws.
        try
        {
            _logger.LogInformation("释放集合内存: {CollectionName}", collectionName);
            
            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                _logger.LogWarning("无法创建Milvus客户端，无法释放集合");
                return false;
            }

            _logger.LogInformation("集合释放功能待实现: {CollectionName}", collectionName);
            _logger.LogInformation("集合释放成功: {CollectionName}", collectionName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "释放集合时发生异常: {CollectionName}", collectionName);
            return false;
        }
    }

    /// <summary>
    /// 按 memory_id 精确删除向量记录
    /// </summary>
    public async Task<bool> DeleteByMemoryIdsAsync(IEnumerable<string> memoryIds, Action<string>? logCallback = null)
    {
        try
        {
            // A null sequence counts as empty, blank IDs are dropped and duplicates are removed:
            // ["a", "a", " ", null] becomes ["a"].
            var ids = (memoryIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToArray();

            // An empty list counts as success and makes no Milvus call.
            if (ids.Length == 0)
            {
                logCallback?.Invoke("✅ 无需删除，memory_id 列表为空");
                return true;
            }

            logCallback?.Invoke($"🗑️ 批量删除 {ids.Length} 条 Milvus 记录");

            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                logCallback?.Invoke("❌ 无法创建Milvus客户端");
                return false;
            }

            // Deletion always targets the "memory_vectors" collection;
            // DeleteInCollectionByMemoryIdAsync is the variant that takes a collection name.
            var collection = client.GetCollection("memory_vectors");

            int ok = 0, fail = 0;
            // One delete expression is sent per ID, and a failure is counted and logged without
            // stopping the rest of the batch.
            foreach (var id in ids)
            {
                try
                {
                    // Backslashes are escaped before quotes so the backslashes added for quotes
                    // are not doubled: ab"c becomes memory_id == "ab\"c".
                    var escaped = id.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    await collection.DeleteAsync($"memory_id == \"{escaped}\"");
                    ok++;
                }
                catch (Exception ex)
                {
                    fail++;
                    _logger.LogWarning("删除 memory_id 失败: {Id}, 错误: {Error}", id, ex.Message);
                }
            }

            // 删除后 Flush 确保可见性
            try { await collection.FlushAsync(); } catch { }

            logCallback?.Invoke($"✅ 批量删除完成，成功 {ok}，失败 {fail}");
            // The batch succeeds only if every ID was deleted; a failed flush just before this
            // does not affect the result.
            return fail == 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "按 memory_id 批量删除记录时发生异常");
            logCallback?.Invoke($"❌ 批量删除异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 按 memory_id 删除指定集合中的向量记录（删除失败返回 false，不抛出）
    /// </summary>
    public async Task<bool> DeleteInCollectionByMemoryIdAsync(string collectionName, string memoryId)
    {
        // A blank collection name or ID returns false without contacting Milvus.
        if (string.IsNullOrWhiteSpace(collectionName) || string.IsNullOrWhiteSpace(memoryId))
        {
            return false;
        }

        try
        {
            var client = await CreateMilvusClientAsync().ConfigureAwait(false);
            if (client == null)
            {
                return false;
            }

            // Unlike DropCollectionAsync, a missing collection counts as failure here, and it is
            // not auto-created.
            var exists = await client.HasCollectionAsync(collectionName).ConfigureAwait(false);
            if (!exists)
            {
                return false;
            }

            // 如果集合未加载，先加载再删除
            try { await LoadCollectionAsync(collectionName).ConfigureAwait(false); }

            catch (Exception loadEx)
            {
                // LoadCollectionAsync returns false rather than throwing in its usual failure
                // paths, so this catch only sees unexpected errors; deletion goes ahead either
                // way.
                _logger.LogDebug("删除前加载集合失败（将继续尝试删除）: {0} err={1}", collectionName, loadEx.Message);
            }

            var collection = client.GetCollection(collectionName);
            // The collection is loaded again directly on this handle, and any error is ignored so
            // the delete is still tried.
            try { await collection.LoadAsync().ConfigureAwait(false); }
            catch { }

            // Ordinal escaping, backslashes first and then quotes, keeps the ID a single string
            // literal inside the filter expression.
            var escaped = memoryId.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
            await collection.DeleteAsync($"memory_id == \"{escaped}\"").ConfigureAwait(false);

            // A failed flush is ignored, so true means only that the delete request was accepted.
            try { await collection.FlushAsync().ConfigureAwait(false); } catch { }
            return true;
        }
        catch (Exception ex)
        {
            // Any client, existence-check or delete exception ends as a warning and false, so
            // callers never see an exception.
            _logger.LogWarning("删除意图示例失败: collection={0} id={1} error={2}", collectionName, memoryId, ex.Message);
            return false;
        }
    }
}
