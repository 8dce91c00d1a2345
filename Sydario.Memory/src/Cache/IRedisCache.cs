using System.Text.Json;

namespace Sydario.Memory.Cache;

/// <summary>
/// Redis缓存服务接口 - 扩展基础缓存功能
/// </summary>
public interface IRedisCache : IMemoryCache
{
    /// <summary>
    /// 异步存储对象到Redis
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="key">缓存键</param>
    /// <param name="value">值</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>操作结果</returns>
    Task<bool> SetAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 异步获取对象从Redis
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>对象</returns>
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 异步删除Redis键
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>操作结果</returns>
    Task<bool> RemoveAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步批量存储到Redis
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="items">要存储的项目</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>操作结果</returns>
    Task<int> SetManyAsync<T>(Dictionary<string, T> items, TimeSpan? expiration = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步批量获取从Redis
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="keys">缓存键数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>键值对字典</returns>
    Task<Dictionary<string, T?>> GetManyAsync<T>(string[] keys, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步检查键是否存在
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否存在</returns>
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步设置键的过期时间
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>操作结果</returns>
    Task<bool> ExpireAsync(string key, TimeSpan expiration, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步获取键的剩余过期时间
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>剩余过期时间</returns>
    Task<TimeSpan?> GetTimeToLiveAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步原子性递增
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="value">递增值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>递增后的值</returns>
    Task<long> IncrementAsync(string key, long value = 1, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步原子性递减
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="value">递减值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>递减后的值</returns>
    Task<long> DecrementAsync(string key, long value = 1, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步获取匹配模式的键
    /// </summary>
    /// <param name="pattern">键模式</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>匹配的键集合</returns>
    Task<string[]> GetKeysAsync(string pattern, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步清空当前数据库
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清空数量</returns>
    Task<int> ClearAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Redis连接状态
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// 获取Redis中的统计信息
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>统计信息</returns>
    Task<Dictionary<string, string>> GetServerInfoAsync(CancellationToken cancellationToken = default);
}
