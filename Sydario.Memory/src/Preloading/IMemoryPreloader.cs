namespace Sydario.Memory.Preloading;

/// <summary>
/// 记忆预加载器接口
/// </summary>
public interface IMemoryPreloader
{
    /// <summary>
    /// 预加载用户相关记忆
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="context">预加载上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预加载结果</returns>
    Task<PreloadResult> PreloadUserMemoriesAsync(string userId, PreloadContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// 预加载会话相关记忆
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="sessionId">会话ID</param>
    /// <param name="context">预加载上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预加载结果</returns>
    Task<PreloadResult> PreloadSessionMemoriesAsync(string userId, string sessionId, PreloadContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// 预加载相关记忆
    /// </summary>
    /// <param name="query">查询文本</param>
    /// <param name="context">预加载上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预加载结果</returns>
    Task<PreloadResult> PreloadRelatedMemoriesAsync(string query, PreloadContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取预加载统计
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预加载统计</returns>
    Task<PreloadStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 清理预加载缓存
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理结果</returns>
    Task<bool> ClearCacheAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// 预加载策略枚举
/// </summary>
public enum PreloadStrategy
{
    /// <summary>
    /// 智能预加载
    /// </summary>
    Intelligent,

    /// <summary>
    /// 基于时间的预加载
    /// </summary>
    TimeBased,

    /// <summary>
    /// 基于频率的预加载
    /// </summary>
    FrequencyBased,

    /// <summary>
    /// 基于相关性的预加载
    /// </summary>
    RelevanceBased,

    /// <summary>
    /// 基于重要性的预加载
    /// </summary>
    ImportanceBased,

    /// <summary>
    /// 基于会话的预加载
    /// </summary>
    SessionBased,

    /// <summary>
    /// 基于行为的预加载
    /// </summary>
    BehaviorBased
}

/// <summary>
/// 预加载优先级
/// </summary>
public enum PreloadPriority
{
    /// <summary>
    /// 低优先级
    /// </summary>
    Low,

    /// <summary>
    /// 中等优先级
    /// </summary>
    Medium,

    /// <summary>
    /// 高优先级
    /// </summary>
    High,

    /// <summary>
    /// 紧急优先级
    /// </summary>
    Urgent
}

/// <summary>
/// 预测策略类型
/// </summary>
public enum PredictionStrategy
{
    /// <summary>
    /// 基于时间的预测
    /// </summary>
    TimeBased,

    /// <summary>
    /// 基于内容的预测
    /// </summary>
    ContentBased,

    /// <summary>
    /// 基于会话的预测
    /// </summary>
    SessionBased,

    /// <summary>
    /// 基于行为的预测
    /// </summary>
    BehaviorBased,

    /// <summary>
    /// 基于相关性的预测
    /// </summary>
    RelevanceBased,

    /// <summary>
    /// 组合预测
    /// </summary>
    Combined
}
