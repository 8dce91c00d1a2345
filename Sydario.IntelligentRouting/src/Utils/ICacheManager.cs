namespace Sydario.IntelligentRouting.Utils;

/// <summary>
/// 高性能缓存管理器接口
/// 提供多层次缓存、自适应过期时间和性能监控功能
/// </summary>
public interface ICacheManager
{
    /// <summary>
    /// 获取或设置缓存值，支持自适应过期时间
    /// </summary>
    /// <typeparam name="T">缓存值类型</typeparam>
    /// <param name="key">缓存键</param>
    /// <param name="factory">值工厂函数</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>缓存值</returns>
    Task<T> GetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 设置缓存值
    /// </summary>
    /// <typeparam name="T">缓存值类型</typeparam>
    /// <param name="key">缓存键</param>
    /// <param name="value">缓存值</param>
    /// <param name="expiration">过期时间</param>
    void Set<T>(string key, T value, TimeSpan? expiration = null);
    
    /// <summary>
    /// 移除缓存值
    /// </summary>
    /// <param name="key">缓存键</param>
    void Remove(string key);
    
    /// <summary>
    /// 清空所有缓存
    /// </summary>
    void Clear();
    
    /// <summary>
    /// 获取缓存统计信息
    /// </summary>
    /// <param name="key">特定键，为null时返回全局统计</param>
    /// <returns>缓存统计信息</returns>
    CacheStatistics GetStatistics(string? key = null);
    
    /// <summary>
    /// 预热缓存
    /// </summary>
    /// <typeparam name="T">缓存值类型</typeparam>
    /// <param name="warmupData">预热数据</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预热任务</returns>
    Task WarmupAsync<T>(Dictionary<string, Func<Task<T>>> warmupData, CancellationToken cancellationToken = default);
}
