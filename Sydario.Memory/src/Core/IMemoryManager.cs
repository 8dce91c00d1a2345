using Sydario.Memory.Models;

namespace Sydario.Memory.Core;

/// <summary>
/// 记忆管理器接口
/// 负责协调和管理记忆系统的核心功能
/// </summary>
public interface IMemoryManager
{
    /// <summary>
    /// 存储记忆
    /// </summary>
    /// <param name="memory">记忆对象</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>存储的记忆ID</returns>
    Task<string> StoreMemoryAsync(MemoryItem memory, CancellationToken cancellationToken = default);

    /// <summary>
    /// 检索记忆
    /// </summary>
    /// <param name="query">查询条件</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>匹配的记忆结果</returns>
    Task<MemoryResult[]> RetrieveMemoriesAsync(MemoryQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// 更新记忆
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="updatedMemory">更新的记忆内容</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>更新是否成功</returns>
    Task<bool> UpdateMemoryAsync(string memoryId, MemoryItem updatedMemory, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除记忆
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除是否成功</returns>
    Task<bool> DeleteMemoryAsync(string memoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取单个记忆
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆对象</returns>
    Task<MemoryItem?> GetMemoryAsync(string memoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 构建记忆上下文
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="sessionId">会话ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆上下文</returns>
    Task<MemoryContext> GetMemoryContextAsync(string userId, string sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取记忆摘要
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="memoryIds">记忆ID数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆摘要</returns>
    Task<MemorySummary> GetMemorySummaryAsync(string userId, string[] memoryIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取相关记忆
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="query">查询文本</param>
    /// <param name="maxCount">最大返回数量</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>相关记忆结果</returns>
    Task<MemoryRelevance[]> GetRelevantMemoriesAsync(string userId, string query, int maxCount = 10, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量存储记忆
    /// </summary>
    /// <param name="memories">记忆数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>存储的记忆ID数组</returns>
    Task<string[]> StoreMemoriesAsync(MemoryItem[] memories, CancellationToken cancellationToken = default);

    /// <summary>
    /// 清理过期记忆
    /// </summary>
    /// <param name="userId">用户ID（可选）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理的记忆数量</returns>
    Task<int> CleanupExpiredMemoriesAsync(string? userId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取记忆统计信息
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>统计信息</returns>
    Task<MemoryStatistics> GetMemoryStatisticsAsync(string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 按turn标识精确检索消息（用于干净的会话重建）
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="turnId">会话轮次标识</param>
    /// <param name="limit">最大返回数量</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>按时间排序的记忆项数组</returns>
    Task<MemoryItem[]> QueryByTurnIdAsync(string userId, string turnId, int limit = 10, CancellationToken cancellationToken = default);
}
