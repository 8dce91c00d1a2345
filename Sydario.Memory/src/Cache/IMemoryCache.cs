using System;
using System.Threading;
using System.Threading.Tasks;
using Sydario.Memory.Models;

namespace Sydario.Memory.Cache;

/// <summary>
/// 内存缓存接口
/// </summary>
public interface IMemoryCache
{
    /// <summary>
    /// 获取缓存项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>缓存的值或null</returns>
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 设置缓存项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="value">缓存值</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功</returns>
    Task<bool> SetAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 删除缓存项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功</returns>
    Task<bool> RemoveAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 清空所有缓存
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理的条目数</returns>
    Task<int> ClearAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查缓存项是否存在
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否存在</returns>
    Task<bool> ContainsAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取缓存统计信息
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>缓存统计</returns>
    Task<CacheStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取或设置缓存
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="factory">值工厂</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>缓存值或工厂返回的值</returns>
    Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class;
}

/// <summary>
/// 分布式缓存接口
/// </summary>
public interface IDistributedCacheManager : IMemoryCache, IDisposable
{
    /// <summary>
    /// 批量删除缓存项（根据模式匹配）
    /// </summary>
    /// <param name="pattern">匹配模式</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功</returns>
    Task<bool> InvalidatePatternAsync(string pattern, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 刷新缓存项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功</returns>
    Task<bool> RefreshAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>
/// 缓存策略枚举
/// </summary>
public enum CacheStrategy
{
    /// <summary>
    /// 写穿：同时写入缓存和存储
    /// </summary>
    WriteThrough,
    
    /// <summary>
    /// 写回：先写入缓存，延后写入存储
    /// </summary>
    WriteBack,
    
    /// <summary>
    /// 绕写：写入时绕过缓存，读取时缓存
    /// </summary>
    WriteAround,
    
    /// <summary>
    /// 写入时分配缓存
    /// </summary>
    WriteAllocate
}
