/*
 * Wraps an IMemoryCache and keeps per-key counters of hits, misses, errors, sets and removals. Set
 * and GetAsync turn the caller's key into "{KeyPrefix}:{type name}:{key}", so the same key used
 * with different value types gives separate entries. The counters are kept under that full key.
 * GetAsync reads through the cache and falls back to the factory, and WarmupAsync runs many
 * GetAsync calls concurrently. Remove and Clear drop entries and update or reset the counters.
 * Every counter update goes through UpdateStatistics, which serialises it under a lock on the
 * dictionary.
 */
using System.Diagnostics;
using Microsoft.Extensions.Caching.Memory;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Utils;

/// <summary>
/// 缓存管理器，带统计
/// </summary>
public class CacheManager : ICacheManager
{
    private readonly IMemoryCache _memoryCache;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Counters per full cache key, created on first record by UpdateStatistics and emptied by
    /// Clear.
    /// </summary>
    private readonly Dictionary<string, CacheStatistics> _statistics = [];
    private readonly CacheConfiguration _configuration;

    public CacheManager(
        IMemoryCache memoryCache,
        IWslContainerdLogger logger,
        CacheConfiguration? configuration = null)
    {
        _memoryCache = memoryCache;
        _logger = logger;
        // A missing configuration falls back to the defaults: the fixed prefix and a five-minute
        // expiration.
        _configuration = configuration ?? new CacheConfiguration();
    }

    public async Task<T> GetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        var cacheKey = GenerateCacheKey<T>(key);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // On a hit the factory is not run and only the hit counter changes.
            if (_memoryCache.TryGetValue(cacheKey, out T? cachedValue))
            {
                RecordCacheHit("L1", cacheKey, stopwatch.Elapsed);
                return cachedValue!;
            }

            var value = await factory();
            // A null result is returned but neither cached nor counted, so the next call for that
            // key runs the factory again.
            if (value is not null)
            {
                // The TimeSpan overload sets an expiration relative to now, so the entry expires
                // that long after being stored, however often it is read.
                _memoryCache.Set(cacheKey, value, expiration ?? _configuration.DefaultExpiration);
                RecordCacheMiss("L1", cacheKey, stopwatch.Elapsed);
            }

            return value;
        }
        catch (Exception ex)
        {
            // An exception from the cache or from the first factory call lands here. It is counted
            // as an error and the factory runs a second time without caching, and an exception
            // from that retry reaches the caller.
            _logger.LogError("缓存操作失败: {CacheKey}, 错误: {Error}", cacheKey, ex.Message);
            RecordCacheError(cacheKey, stopwatch.Elapsed);
            return await factory();
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    public void Set<T>(string key, T value, TimeSpan? expiration = null)
    {
        var cacheKey = GenerateCacheKey<T>(key);
        var cacheExpiration = expiration ?? _configuration.DefaultExpiration;

        try
        {
            _memoryCache.Set(cacheKey, value, cacheExpiration);
            RecordCacheSet(cacheKey);
        }
        catch (Exception ex)
        {
            _logger.LogError("设置缓存失败: {CacheKey}, 错误: {Error}", cacheKey, ex.Message);
        }
    }

    public void Remove(string key)
    {
        try
        {
            // Set and GetAsync store under "{prefix}:{type}:{key}", so the entry of every type
            // kept for this key is removed.
            var prefix = _configuration.KeyPrefix + ":";
            // With the concrete MemoryCache every stored key is scanned. For key "user:1", the
            // stored key "Sydario.IntelligentRouting:String:user:1" splits after the prefix into
            // "String" and "user:1", and the second part matches. Splitting into at most two parts
            // keeps colons inside the caller's key intact. Other IMemoryCache implementations
            // cannot be enumerated, so only the key exactly as passed is removed.
            var cacheKeys = _memoryCache is MemoryCache memoryCache
                ? memoryCache.Keys.OfType<string>()
                    .Where(k => k.StartsWith(prefix) && k[prefix.Length..].Split(':', 2) is [_, var rest] && rest == key).ToList()
                : [key];
            foreach (var cacheKey in cacheKeys)
            {
                _memoryCache.Remove(cacheKey);
                RecordCacheRemove(cacheKey);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("删除缓存失败: {CacheKey}, 错误: {Error}", key, ex.Message);
        }
    }

    public void Clear()
    {
        try
        {
            if (_memoryCache is MemoryCache memoryCache)
            {
                // Compacting by 1.0 evicts every entry of a MemoryCache; other implementations
                // keep their entries, while the counters are reset below in either case.
                memoryCache.Compact(1.0);
            }

            RecordCacheClear();
        }
        catch (Exception ex)
        {
            _logger.LogError("清空缓存失败, 错误: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Counters are keyed by the full generated key, so a caller's plain key is not found and, like
    /// null, returns the sum over all keys. A found entry is returned as the live object that later
    /// calls keep updating.
    /// </summary>
    public CacheStatistics GetStatistics(string? key = null)
    {
        if (key is not null && _statistics.TryGetValue(key, out var statistics))
        {
            return statistics;
        }

        var total = new CacheStatistics();
        foreach (var stats in _statistics.Values)
        {
            total.HitCount += stats.HitCount;
            total.MissCount += stats.MissCount;
            total.ErrorCount += stats.ErrorCount;
            total.SetCount += stats.SetCount;
            total.RemoveCount += stats.RemoveCount;
        }

        return total;
    }

    public async Task WarmupAsync<T>(Dictionary<string, Func<Task<T>>> warmupData, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("开始缓存预热，数据量: {Count}", warmupData.Count);

        // All factories start together. A failure that GetAsync does not absorb, which is an
        // exception from its retry of the factory, is logged as a warning so one key cannot fail
        // the whole warmup.
        await Task.WhenAll(warmupData.Select(async kvp =>
        {
            try
            {
                await GetAsync<T>(kvp.Key, kvp.Value, null, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("缓存预热失败: {0}, 错误: {1}", kvp.Key, ex.Message);
            }
        }));

        _logger.LogInformation("缓存预热完成");
    }

    private string GenerateCacheKey<T>(string key)
    {
        // Uses the short type name without namespace; with the default prefix, GetAsync<string> on
        // key "a" stores under "Sydario.IntelligentRouting:String:a".
        var typeName = typeof(T).Name;
        return $"{_configuration.KeyPrefix}:{typeName}:{key}";
    }

    private void RecordCacheHit(string level, string key, TimeSpan duration)
    {
        UpdateStatistics(key, stats => stats.HitCount++);
        _logger.LogDebug("L1缓存命中: {Key}, 耗时: {Duration}ms", key, duration.TotalMilliseconds);
    }

    private void RecordCacheMiss(string level, string key, TimeSpan duration)
    {
        UpdateStatistics(key, stats => stats.MissCount++);
        _logger.LogDebug("L1缓存未命中: {Key}, 耗时: {Duration}ms", key, duration.TotalMilliseconds);
    }

    private void RecordCacheError(string key, TimeSpan duration)
    {
        UpdateStatistics(key, stats => stats.ErrorCount++);
        _logger.LogWarning("缓存操作错误: {0}, 耗时: {1}ms", key, duration.TotalMilliseconds);
    }

    private void RecordCacheSet(string key)
    {
        UpdateStatistics(key, stats => stats.SetCount++);
        _logger.LogDebug("缓存设置: {Key}", key);
    }

    private void RecordCacheRemove(string key)
    {
        UpdateStatistics(key, stats => stats.RemoveCount++);
        _logger.LogDebug("缓存删除: {Key}", key);
    }

    private void RecordCacheClear()
    {
        // Clearing drops every key's counters, so GetStatistics afterwards returns all zeros.
        _statistics.Clear();
        _logger.LogInformation("缓存已清空");
    }

    private void UpdateStatistics(string key, Action<CacheStatistics> updateAction)
    {
        // Warmup runs its factories at once, so several threads may record here together.
        lock (_statistics)
        {
            if (!_statistics.TryGetValue(key, out var stats))
            {
                stats = new CacheStatistics();
                _statistics[key] = stats;
            }

            updateAction(stats);
        }
    }
}

/// <summary>
/// 缓存配置
/// </summary>
public class CacheConfiguration
{
    public string KeyPrefix { get; set; } = "Sydario.IntelligentRouting";

    public TimeSpan DefaultExpiration { get; set; } = TimeSpan.FromMinutes(5);

    public int MaxCacheSize { get; set; } = 1000;

    public bool EnableStatistics { get; set; } = true;
}

/// <summary>
/// 缓存统计
/// </summary>
public class CacheStatistics
{
    public long HitCount { get; set; }

    public long MissCount { get; set; }

    public long ErrorCount { get; set; }

    public long SetCount { get; set; }

    public long RemoveCount { get; set; }

    /// <summary>
    /// Errors count as requests but sets and removals do not: 3 hits, 1 miss and 0 errors give
    /// 0.75, and with no requests the rate is 0 rather than a division by zero.
    /// </summary>
    public double HitRate => TotalRequests <= 0 ? 0 : (double)HitCount / TotalRequests;

    public long TotalRequests => HitCount + MissCount + ErrorCount;
}
