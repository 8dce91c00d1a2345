/*
 * Searches a Milvus collection for nearest vectors and purges records whose memory_id has the old
 * 32-hex form. Both methods get a client from CreateMilvusClientAsync, check that the collection
 * exists, and try to load it into memory before they query it. The purge first queries a limited
 * sample of memory_id values. It then deletes each matching id through
 * DeleteInCollectionByMemoryIdAsync and folds the results so that one failed delete makes the call
 * return false. Exceptions are logged and become an empty array or false instead of being
 * rethrown.
 */
using WslContainerd.Services.Abstractions;
using WslContainerd.Milvus.Models;
using WslContainerd.Net.Abstractions;
using Milvus.Client;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;

namespace WslContainerd.Milvus;

/// <summary>
/// Milvus向量数据库服务模块实现
/// </summary>
public partial class MilvusService : IMilvusService, IServiceModule
{
    /// <summary>
    /// 搜索相似向量：按 L2 距离取最近的 topK 条，Score = 1/(1+距离)，越近越大，按 Score 从高到低返回，
    /// 带主键 id 与 memory_id、text、vector 元数据；集合不存在或出错时返回空数组
    /// </summary>
    public async Task<VectorSearchResult[]> SearchVectorsAsync(string collectionName, float[] queryVector, int topK = 10, string? filter = null)
    {
        try
        {
            var client = await CreateMilvusClientAsync();
            if (client == null || !await client.HasCollectionAsync(collectionName))
            {
                return Array.Empty<VectorSearchResult>();
            }

            var collection = client.GetCollection(collectionName);
            // A failed load is ignored here; if the collection is truly unusable, SearchAsync
            // throws and the outer catch returns an empty array.
            try { await collection.LoadAsync(); } catch { }

            // A null, empty or whitespace filter becomes a null expression, so the search runs
            // over the whole collection.
            var parameters = new SearchParameters { Expression = string.IsNullOrWhiteSpace(filter) ? null : filter };
            parameters.OutputFields.Add("memory_id");
            parameters.OutputFields.Add("text");
            parameters.OutputFields.Add("vector");
            parameters.ExtraParameters["nprobe"] = "8";
            var results = await collection.SearchAsync("vector", new List<ReadOnlyMemory<float>> { queryVector }, SimilarityMetricType.L2, topK, parameters);

            // First throws if a requested output field is missing from the results; that also ends
            // in the empty-array fallback.
            var memoryIds = results.FieldsData.OfType<FieldData<string>>().First(f => f.Name == "memory_id").Data;
            var texts = results.FieldsData.OfType<FieldData<string>>().First(f => f.Name == "text").Data;
            var vectors = results.FieldsData.OfType<FloatVectorFieldData>().First(f => f.Name == "vector").Data;
            // The score maps distance 0 to 1, distance 1 to 0.5 and distance 3 to 0.25. When the
            // results carry no long ids, Id falls back to 0.
            return results.Scores.Select((distance, i) => new VectorSearchResult
            {
                Id = results.Ids.LongIds?[i] ?? 0,
                Score = 1f / (1f + distance),
                Metadata = new Dictionary<string, object> { ["memory_id"] = memoryIds[i], ["text"] = texts[i], ["vector"] = vectors[i].ToArray() }
            }).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "搜索向量时发生异常: {0}", collectionName);
            return Array.Empty<VectorSearchResult>();
        }
    }

    /// <summary>
    /// 清理旧数据（见 CleanupMilvusDataAsync）
    /// </summary>
    public Task<bool> CleanupOldDataAsync(Action<string>? logCallback = null) => CleanupMilvusDataAsync(logCallback);

    /// <summary>
    /// 预扫描集合中的 memory_id，逐条删除旧 32-hex 格式的记录；全部删除成功（或无需删除）时返回 true
    /// </summary>
    public async Task<bool> PrescanAndPurgeHexAsync(string collectionName = "memory_vectors", int sampleTopK = 5, Action<string>? logCallback = null)
    {
        try
        {
            var client = await CreateMilvusClientAsync();
            if (client == null) return false;
            // A null client is a failure, but a missing collection means nothing needs purging, so
            // it returns true.
            if (!await client.HasCollectionAsync(collectionName)) return true;

            var collection = client.GetCollection(collectionName);
            try { await collection.LoadAsync(); } catch { }
            // Zero or negative sampleTopK is raised to 1. Only this many rows are inspected, so
            // one call may leave hex ids unseen.
            var query = new QueryParameters { Limit = Math.Max(1, sampleTopK) };
            query.OutputFields.Add("memory_id");
            var hexIds = (await collection.QueryAsync("memory_id != ''", query))
                .OfType<FieldData<string>>()
                .SelectMany(f => f.Data)
                .Where(id => id.Length == 32 && !id.Contains('-'))
                .Distinct()
                .ToList();
            logCallback?.Invoke($"🔍 预扫描 {collectionName}：发现 {hexIds.Count} 条 32-hex memory_id");

            var ok = true;
            foreach (var id in hexIds)
            {
                // &= does not short-circuit, so every id is still attempted after an earlier
                // delete fails.
                ok &= await DeleteInCollectionByMemoryIdAsync(collectionName, id);
            }
            return ok;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("PrescanAndPurgeHexAsync 异常: {0}", ex.Message);
            return false;
        }
    }
}
