/*
 * Puts a local cache layer and a Redis layer behind one interface, and the options captured at
 * construction switch each layer on or off. Writes, removals and clears go to the local layer
 * first and then to Redis. Reads and existence checks try the local layer first and fall back to
 * Redis, and a Redis read hit is copied back into the local layer in the background. The Redis
 * layer's outcome alone decides the boolean result of writes and removals. Each async method
 * except GetOrSetAsync turns an exception into a logged false, null, zero or empty result.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading;
using System.Threading.Tasks;

namespace Sydario.Memory.Cache
{
    /// <summary>
    /// 分布式缓存管理器
    /// 整合本地缓存和Redis缓存，提供统一的缓存接口
    /// </summary>
    public class DistributedCacheManager : IDistributedCacheManager
    {
        /// <summary>
        /// Used only when EnableLocalCache is set. A false from its SetAsync or RemoveAsync is only
        /// logged and never turns the overall result to false.
        /// </summary>
        private readonly IMemoryCache _localCache;
        /// <summary>
        /// Used only when EnableDistributedCache is set. Its success or failure is what SetAsync,
        /// RemoveAsync and InvalidatePatternAsync report.
        /// </summary>
        private readonly IRedisCache _redisCache;
        /// <summary>
        /// Holds the Value read once from IOptions in the constructor. The layer switches,
        /// DefaultExpiration and BatchSize all come from this one object for the manager's
        /// lifetime.
        /// </summary>
        private readonly DistributedCacheOptions _options;
        private readonly ILogger<DistributedCacheManager> _logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="localCache">本地内存缓存</param>
        /// <param name="redisCache">Redis分布式缓存</param>
        /// <param name="options">分布式缓存配置选项</param>
        /// <param name="logger">日志记录器</param>
        public DistributedCacheManager(
            IMemoryCache localCache,
            IRedisCache redisCache,
            IOptions<DistributedCacheOptions> options,
            ILogger<DistributedCacheManager> logger)
        {
            _localCache = localCache ?? throw new ArgumentNullException(nameof(localCache));
            _redisCache = redisCache ?? throw new ArgumentNullException(nameof(redisCache));
            // A null IOptions wrapper and a null Value both throw ArgumentNullException naming
            // options.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 设置缓存值
        /// </summary>
        /// <typeparam name="T">缓存值类型</typeparam>
        /// <param name="key">缓存键</param>
        /// <param name="value">缓存值</param>
        /// <param name="expiration">过期时间</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<bool> SetAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                // A null expiration falls back to DefaultExpiration, which is one hour unless
                // configured otherwise. The same span is passed to both layers.
                var expiry = expiration ?? _options.DefaultExpiration;
                // Starts true, so with both layers disabled the call reports success without
                // writing anything.
                var success = true;

                // 设置本地缓存
                if (_options.EnableLocalCache)
                {
                    // Awaited before the Redis write. If this throws, the Redis write is skipped
                    // and the catch returns false.
                    var localSuccess = await _localCache.SetAsync(key, value, expiry, cancellationToken);
                    if (!localSuccess)
                    {
                        // Local failure is only logged and leaves success unchanged, so a failed
                        // local write followed by a successful Redis write still returns true.
                        _logger.LogWarning("本地缓存设置失败: Key={Key}", key);
                    }
                }

                // 设置分布式缓存
                if (_options.EnableDistributedCache)
                {
                    var distributedSuccess = await _redisCache.SetAsync(key, value, expiry, cancellationToken);
                    if (!distributedSuccess)
                    {
                        _logger.LogWarning("分布式缓存设置失败: Key={Key}", key);
                        // Only this branch can make the result false. For example, if the local
                        // write succeeds and Redis returns false, the method returns false.
                        success = false;
                    }
                }

                _logger.LogDebug("分布式缓存设置: Key={Key}, Success={Success}", key, success);
                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "分布式缓存设置失败: Key={Key}", key);
                return false;
            }
        }

        /// <summary>
        /// 获取缓存值
        /// </summary>
        /// <typeparam name="T">缓存值类型</typeparam>
        /// <param name="key">缓存键</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                // 优先从本地缓存获取
                if (_options.EnableLocalCache)
                {
                    // A null result counts as a miss and the lookup continues to Redis.
                    var localValue = await _localCache.GetAsync<T>(key, cancellationToken);
                    if (localValue != null)
                    {
                        _logger.LogDebug("分布式缓存本地命中: Key={Key}", key);
                        return localValue;
                    }
                }

                // 从分布式缓存获取
                if (_options.EnableDistributedCache)
                {
                    var distributedValue = await _redisCache.GetAsync<T>(key, cancellationToken);
                    if (distributedValue != null)
                    {
                        // 回写到本地缓存
                        if (_options.EnableLocalCache && _options.EnableCacheBackfill)
                        {
                            // The backfill is fire-and-forget: the discarded task is not awaited,
                            // so the Redis value is returned before the local write finishes. If
                            // the token is already cancelled, the task may never run.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    // The local copy gets a fresh DefaultExpiration counted from
                                    // now, independent of how long the Redis entry has left.
                                    await _localCache.SetAsync(key, distributedValue, _options.DefaultExpiration, cancellationToken);
                                }
                                catch (Exception ex)
                                {
                                    // Caught inside the background task because nothing awaits it.
                                    // Without this, the exception would go unobserved.
                                    _logger.LogWarning(ex, "缓存回写失败: Key={Key}", key);
                                }
                            }, cancellationToken);
                        }

                        _logger.LogDebug("分布式缓存远程命中: Key={Key}", key);
                        return distributedValue;
                    }
                }

                _logger.LogDebug("分布式缓存未命中: Key={Key}", key);
                return null;
            }
            catch (Exception ex)
            {
                // Exceptions from either layer yield null, which GetOrSetAsync treats the same as
                // a miss.
                _logger.LogError(ex, "分布式缓存获取失败: Key={Key}", key);
                return null;
            }
        }

        /// <summary>
        /// 删除缓存项
        /// </summary>
        /// <param name="key">缓存键</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<bool> RemoveAsync(string key, CancellationToken cancellationToken = default)
        {
            try
            {
                // Starts true, and only a false from Redis flips it, as in SetAsync.
                var success = true;

                // 删除本地缓存
                if (_options.EnableLocalCache)
                {
                    var localSuccess = await _localCache.RemoveAsync(key, cancellationToken);
                    if (!localSuccess)
                    {
                        _logger.LogWarning("本地缓存删除失败: Key={Key}", key);
                    }
                }

                // 删除分布式缓存
                if (_options.EnableDistributedCache)
                {
                    var distributedSuccess = await _redisCache.RemoveAsync(key, cancellationToken);
                    if (!distributedSuccess)
                    {
                        _logger.LogWarning("分布式缓存删除失败: Key={Key}", key);
                        success = false;
                    }
                }

                _logger.LogDebug("分布式缓存删除: Key={Key}, Success={Success}", key, success);
                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "分布式缓存删除失败: Key={Key}", key);
                return false;
            }
        }

        /// <summary>
        /// 清空缓存
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<int> ClearAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Sums the counts each enabled layer reports: 5 cleared locally plus 12 in Redis
                // returns 17. A disabled layer adds nothing.
                var totalCleared = 0;

                // 清空本地缓存
                if (_options.EnableLocalCache)
                {
                    var localCleared = await _localCache.ClearAsync(cancellationToken);
                    totalCleared += localCleared;
                }

                // 清空分布式缓存
                if (_options.EnableDistributedCache)
                {
                    var distributedCleared = await _redisCache.ClearAsync(cancellationToken);
                    totalCleared += distributedCleared;
                }

                _logger.LogInformation("分布式缓存清空: 清空数量={Count}", totalCleared);
                return totalCleared;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "分布式缓存清空失败");
                // If Redis throws after the local layer was already cleared, 0 is returned even
                // though local items were removed.
                return 0;
            }
        }

        /// <summary>
        /// 检查缓存键是否存在
        /// </summary>
        /// <param name="key">缓存键</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<bool> ContainsAsync(string key, CancellationToken cancellationToken = default)
        {
            try
            {
                // 优先检查本地缓存
                if (_options.EnableLocalCache)
                {
                    var localExists = await _localCache.ContainsAsync(key, cancellationToken);
                    // A local hit returns true without contacting Redis. A local false falls
                    // through to the Redis check rather than ending it.
                    if (localExists)
                    {
                        return true;
                    }
                }

                // 检查分布式缓存
                if (_options.EnableDistributedCache)
                {
                    // When both layers are disabled, the method returns false.
                    return await _redisCache.ContainsAsync(key, cancellationToken);
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "分布式缓存存在检查失败: Key={Key}", key);
                return false;
            }
        }

        /// <summary>
        /// 获取或设置缓存值（如果不存在则创建）
        /// </summary>
        /// <typeparam name="T">缓存值类型</typeparam>
        /// <param name="key">缓存键</param>
        /// <param name="factory">值工厂方法</param>
        /// <param name="expiration">过期时间</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                // 先尝试获取
                var cachedValue = await GetAsync<T>(key, cancellationToken);
                // GetAsync catches its own errors, so a failing lookup behaves as a miss and leads
                // to the factory call. Nothing here serializes callers, so two concurrent misses
                // on one key each run the factory.
                if (cachedValue != null)
                {
                    return cachedValue;
                }

                // 缓存未命中，调用工厂方法创建值
                var newValue = await factory();
                // A null from the factory is not stored, so the next call for that key runs the
                // factory again. SetAsync's bool result is ignored.
                if (newValue != null)
                {
                    await SetAsync(key, newValue, expiration, cancellationToken);
                }

                return newValue!;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "分布式缓存GetOrSet失败: Key={Key}", key);
                // GetAsync and SetAsync catch their own exceptions, so what reaches here is in
                // practice an exception from the factory. It is logged and rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// 获取缓存统计信息
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<CacheStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // A disabled layer contributes an empty CacheStatistics, whose counts are zero and
                // whose MemoryUsage is "Unknown".
                var localStats = _options.EnableLocalCache 
                    ? await _localCache.GetStatisticsAsync(cancellationToken)
                    : new CacheStatistics { LastUpdated = DateTime.UtcNow };

                var distributedStats = _options.EnableDistributedCache
                    ? await _redisCache.GetStatisticsAsync(cancellationToken)
                    : new CacheStatistics { LastUpdated = DateTime.UtcNow };

                // 合并统计信息
                var combinedStats = new CacheStatistics
                {
                    TotalKeys = localStats.TotalKeys + distributedStats.TotalKeys,
                    HitCount = localStats.HitCount + distributedStats.HitCount,
                    MissCount = localStats.MissCount + distributedStats.MissCount,
                    MemoryUsage = $"{localStats.MemoryUsage} (Local) + {distributedStats.MemoryUsage} (Distributed)",
                    LastUpdated = DateTime.UtcNow
                };

                // Only key count, hits, misses and the memory text are merged, so SizeBytes and
                // MaxSizeBytes stay 0 and UsageRate is 0. HitRate comes from the summed counts: 30
                // hits and 10 misses locally plus 10 and 50 in Redis gives 40/100 = 0.4.
                _logger.LogDebug("分布式缓存统计信息获取成功: 总键数={TotalKeys}", combinedStats.TotalKeys);
                return combinedStats;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "分布式缓存统计信息获取失败");
                // On failure an empty statistics object is returned, with the same zero counts as
                // a cache that saw no activity.
                return new CacheStatistics { LastUpdated = DateTime.UtcNow };
            }
        }

        /// <summary>
        /// 按模式删除缓存项
        /// </summary>
        /// <param name="pattern">缓存键模式</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<bool> InvalidatePatternAsync(string pattern, CancellationToken cancellationToken = default)
        {
            try
            {
                var success = true;

                // 本地缓存暂不支持模式失效
                if (_options.EnableLocalCache)
                {
                    _logger.LogWarning("本地缓存模式失效功能未完全实现: Pattern={Pattern}", pattern);
                }

                // 清理分布式缓存
                if (_options.EnableDistributedCache)
                {
                    var distributedKeys = await _redisCache.GetKeysAsync(pattern, cancellationToken);
                    if (distributedKeys.Length > 0)
                    {
                        var batchSize = _options.BatchSize;
                        // Removes keys in consecutive batches of BatchSize. Removals within a
                        // batch run concurrently via Task.WhenAll, and batches run one after
                        // another. With 250 keys and BatchSize 100, i takes 0, 100 and 200, and
                        // the batches hold 100, 100 and 50 keys.
                        for (int i = 0; i < distributedKeys.Length; i += batchSize)
                        {
                            var batch = distributedKeys.Skip(i).Take(batchSize);
                            var tasks = batch.Select(key => _redisCache.RemoveAsync(key, cancellationToken));
                            var results = await Task.WhenAll(tasks);
                            // A failed removal marks the result false, but the loop still attempts
                            // every remaining batch.
                            if (results.Any(r => !r))
                            {
                                success = false;
                            }
                        }
                    }
                }

                _logger.LogInformation("分布式缓存模式失效: Pattern={Pattern}, Success={Success}", pattern, success);
                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "分布式缓存模式失效失败: Pattern={Pattern}", pattern);
                return false;
            }
        }

        /// <summary>
        /// 刷新缓存项
        /// </summary>
        /// <param name="key">缓存键</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<bool> RefreshAsync(string key, CancellationToken cancellationToken = default)
        {
            try
            {
                // 从分布式缓存获取最新值并更新本地缓存
                if (_options.EnableDistributedCache && _options.EnableLocalCache)
                {
                    // Runs only when both layers are enabled; with either disabled the method
                    // returns false. The value is read as object and written to the local layer
                    // with DefaultExpiration.
                    var distributedValue = await _redisCache.GetAsync<object>(key, cancellationToken);
                    if (distributedValue != null)
                    {
                        await _localCache.SetAsync(key, distributedValue, _options.DefaultExpiration, cancellationToken);
                        _logger.LogDebug("缓存刷新成功: Key={Key}", key);
                        return true;
                    }
                }

                // Reached both when a layer is disabled and when Redis has no value for the key.
                _logger.LogDebug("缓存刷新失败: Key={Key}", key);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "缓存刷新失败: Key={Key}", key);
                return false;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only logs; this method disposes neither injected cache.
            _logger.LogDebug("分布式缓存管理器已释放");
        }
    }
}
