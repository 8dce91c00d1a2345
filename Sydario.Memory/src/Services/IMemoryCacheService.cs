using Sydario.Memory.Models;

namespace Sydario.Memory.Services;

/// <summary>
/// 缓存服务接口
/// 负责Redis缓存操作，支持高性能的记忆数据访问
/// </summary>
public interface IMemoryCacheService
{
    /// <summary>
    /// 获取缓存的记忆项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆项</returns>
    Task<MemoryItem?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 设置记忆缓存
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="memory">记忆项</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>设置是否成功</returns>
    Task<bool> SetAsync(string key, MemoryItem memory, TimeSpan? expiration = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除缓存项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除是否成功</returns>
    Task<bool> RemoveAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取缓存的记忆结果
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆结果</returns>
    Task<MemoryResult[]?> GetResultsAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 设置记忆结果缓存
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="results">记忆结果</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>设置是否成功</returns>
    Task<bool> SetResultsAsync(string key, MemoryResult[] results, TimeSpan? expiration = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取缓存的记忆上下文
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆上下文</returns>
    Task<MemoryContext?> GetContextAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 设置记忆上下文缓存
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="context">记忆上下文</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>设置是否成功</returns>
    Task<bool> SetContextAsync(string key, MemoryContext context, TimeSpan? expiration = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 清空缓存
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清空是否成功</returns>
    Task<bool> ClearAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查缓存键是否存在
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否存在</returns>
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);
}
