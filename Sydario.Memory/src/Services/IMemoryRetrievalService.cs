using System.Text.Json;
using Sydario.Memory.Models;
using Sydario.Memory.Integration;
using Sydario.Memory.Storage;

namespace Sydario.Memory.Services;

/// <summary>
/// 检索服务接口
/// 负责记忆检索相关的业务逻辑，包括语义搜索、相关性计算等
/// </summary>
public interface IMemoryRetrievalService
{
    /// <summary>
    /// 检索相关记忆
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="query">查询文本</param>
    /// <param name="maxCount">最大返回数量</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>相关记忆结果</returns>
    Task<MemoryResult[]> RetrieveRelevantMemoriesAsync(string userId, string query, int maxCount = 10, CancellationToken cancellationToken = default);

    /// <summary>
    /// 构建增强的记忆上下文
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="sessionId">会话ID</param>
    /// <param name="currentQuery">当前查询</param>
    /// <param name="maxContextLength">最大上下文长度</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆上下文</returns>
    Task<MemoryContext> BuildMemoryContextAsync(string userId, string sessionId, string currentQuery, int maxContextLength = 4000, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取记忆摘要
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="memoryIds">记忆ID数组</param>
    /// <param name="summaryType">摘要类型</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆摘要</returns>
    Task<MemorySummary> GetMemorySummaryAsync(string userId, string[] memoryIds, SummaryType summaryType = SummaryType.Content, CancellationToken cancellationToken = default);
}
