using Sydario.Memory.Models;

namespace Sydario.Memory.Storage;

/// <summary>
/// 记忆存储接口
/// 负责记忆数据的持久化存储和检索
/// </summary>
public interface IMemoryStorage
{
    /// <summary>
    /// 存储记忆项
    /// </summary>
    /// <param name="memory">记忆项</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>存储的记忆ID</returns>
    Task<string> StoreAsync(MemoryItem memory, CancellationToken cancellationToken = default);

    /// <summary>
    /// 根据ID获取记忆项
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆项</returns>
    Task<MemoryItem?> GetAsync(string memoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 更新记忆项
    /// </summary>
    /// <param name="memory">记忆项</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>更新是否成功</returns>
    Task<bool> UpdateAsync(MemoryItem memory, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除记忆项
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除是否成功</returns>
    Task<bool> DeleteAsync(string memoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 根据查询条件检索记忆项
    /// </summary>
    /// <param name="query">查询条件</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>匹配的记忆项数组</returns>
    Task<MemoryItem[]> QueryAsync(MemoryQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量存储记忆项
    /// </summary>
    /// <param name="memories">记忆项数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>存储的记忆ID数组</returns>
    Task<string[]> StoreBatchAsync(MemoryItem[] memories, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取过期记忆项
    /// </summary>
    /// <param name="userId">用户ID（可选）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>过期记忆项数组</returns>
    Task<MemoryItem[]> GetExpiredMemoriesAsync(string? userId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除过期记忆项
    /// </summary>
    /// <param name="memoryIds">记忆ID数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除的记忆数量</returns>
    Task<int> DeleteExpiredMemoriesAsync(string[] memoryIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取用户记忆统计信息
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>统计信息</returns>
    Task<MemoryStatistics> GetStatisticsAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 更新访问信息
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>更新是否成功</returns>
    Task<bool> UpdateAccessInfoAsync(string memoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量获取记忆项
    /// </summary>
    /// <param name="memoryIds">记忆ID数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆项数组</returns>
    Task<MemoryItem[]> GetBatchAsync(string[] memoryIds, CancellationToken cancellationToken = default);
}
