using Sydario.Memory.Models;

namespace Sydario.Memory.Storage;

/// <summary>
/// 记忆向量存储接口
/// 负责记忆向量的存储、检索和相似度搜索
/// </summary>
public interface IMemoryVectorStorage
{
    /// <summary>
    /// 存储记忆向量
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="embedding">向量数据</param>
    /// <param name="metadata">元数据</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>存储是否成功</returns>
    Task<bool> StoreVectorAsync(string memoryId, float[] embedding, Dictionary<string, object> metadata, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取记忆向量
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>向量数据</returns>
    Task<float[]?> GetVectorAsync(string memoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除记忆向量
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除是否成功</returns>
    Task<bool> DeleteVectorAsync(string memoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 相似度搜索
    /// </summary>
    /// <param name="queryEmbedding">查询向量</param>
    /// <param name="userId">用户ID</param>
    /// <param name="topK">返回结果数量</param>
    /// <param name="similarityThreshold">相似度阈值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>相似记忆结果</returns>
    Task<VectorSearchResult[]> SearchSimilarAsync(float[] queryEmbedding, string userId, int topK = 10, float similarityThreshold = 0.7f, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量存储向量
    /// </summary>
    /// <param name="vectors">向量数据数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>存储是否成功</returns>
    Task<bool> StoreVectorsBatchAsync(VectorData[] vectors, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量删除向量
    /// </summary>
    /// <param name="memoryIds">记忆ID数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除的向量数量</returns>
    Task<int> DeleteVectorsBatchAsync(string[] memoryIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查向量是否存在
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>向量是否存在</returns>
    Task<bool> ExistsAsync(string memoryId, CancellationToken cancellationToken = default);
}
