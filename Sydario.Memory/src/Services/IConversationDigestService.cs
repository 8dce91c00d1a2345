namespace Sydario.Memory.Services;

/// <summary>
/// 日摘要构建服务：将对话记忆按天聚合为每日摘要并存储。
/// </summary>
public interface IConversationDigestService
{
    /// <summary>
    /// 为指定用户在给定 UTC 日期范围内生成对话日摘要
    /// </summary>
    /// <param name="userId">目标用户</param>
    /// <param name="fromInclusive">起始日期（含）</param>
    /// <param name="toExclusive">结束日期（不含）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>生成并存储的摘要条数</returns>
    Task<int> BuildDigestsForUserAsync(string userId, DateTime? fromInclusive = null, DateTime? toExclusive = null, CancellationToken cancellationToken = default);
}
