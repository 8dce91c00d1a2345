/*
 * Caches memory items, memory search result arrays and memory contexts in an in-process
 * IMemoryCache. Each value is stored as a JSON string and deserialized again on every read, so
 * callers get a fresh object each time. Every async method first awaits a one-millisecond delay
 * that observes the cancellation token, then does its synchronous cache work inside a try block.
 * Any exception there, including a cancellation, is logged and turned into null or false instead
 * of being thrown. Setters combine an absolute lifetime, from the caller or a default, with a
 * fixed sliding window. The static key builders give each kind of entry its own prefix, so keys
 * they build for different kinds cannot collide.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sydario.Memory.Configuration;
using Sydario.Memory.Models;

namespace Sydario.Memory.Services;

/// <summary>
/// 记忆缓存服务实现
/// </summary>
public class MemoryCacheService : IMemoryCacheService
{
    /// <summary>
    /// Entries written here are visible to any other code holding the same IMemoryCache instance,
    /// and any setter can overwrite a key another setter wrote.
    /// </summary>
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<MemoryCacheService> _logger;
    /// <summary>
    /// Read only by SetAsync and SetResultsAsync for their default absolute lifetime;
    /// SetContextAsync uses its own default instead.
    /// </summary>
    private readonly MemorySystemOptions _options;

    public MemoryCacheService(
        IMemoryCache memoryCache,
        ILogger<MemoryCacheService> logger,
        IOptions<MemorySystemOptions> options)
    {
        _memoryCache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The options Value is read once here, and the constructor throws if either the wrapper or
        // its Value is null.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// 获取记忆项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆项，如果不存在则返回null</returns>
    public async Task<MemoryItem?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            // Only a string entry counts as a hit; an entry of any other type under the key falls
            // through to the miss branch. A string that is not MemoryItem JSON makes Deserialize
            // throw, and the catch turns that into null.
            if (_memoryCache.TryGetValue(key, out var cachedData) && cachedData is string serializedMemory)
            {
                var memory = JsonSerializer.Deserialize<MemoryItem>(serializedMemory);
                _logger.LogDebug("从缓存获取记忆成功: {Key}", key);
                return memory;
            }
            
            _logger.LogDebug("缓存中未找到记忆: {Key}", key);
            return null;
        }
        catch (Exception ex)
        {
            // Cancellation of the initial delay also ends up here, so a caller cannot tell a
            // cancelled read from a miss or a failure.
            _logger.LogError(ex, "从缓存获取记忆失败: {Key}", key);
            return null;
        }
    }

    /// <summary>
    /// 设置记忆项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="memory">记忆项</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>设置是否成功</returns>
    public async Task<bool> SetAsync(string key, MemoryItem memory, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            var serializedMemory = JsonSerializer.Serialize(memory);
            // An explicit expiration from the caller wins; otherwise the configured cache lifetime
            // applies.
            var cacheExpiration = expiration ?? _options.Cache.MemoryCache.ExpirationTime;
            
            // Absolute and sliding limits both apply, and the entry goes at whichever comes first.
            // For example, with a 60-minute absolute lifetime, an entry left unread for 10 minutes
            // expires then, while one read every 5 minutes still expires at 60 minutes.
            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = cacheExpiration,
                SlidingExpiration = TimeSpan.FromMinutes(10),
                Priority = CacheItemPriority.Normal
            };
            
            // Set replaces any existing entry under the same key, including one of a different
            // kind.
            _memoryCache.Set(key, serializedMemory, cacheOptions);
            _logger.LogDebug("记忆缓存设置成功: {Key}, 过期时间: {Expiration}", key, cacheExpiration);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆缓存设置失败: {Key}", key);
            return false;
        }
    }

    /// <summary>
    /// 删除记忆项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除是否成功</returns>
    public async Task<bool> RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            // Removing a missing key does nothing, so this reports true whether or not an entry
            // existed.
            _memoryCache.Remove(key);
            _logger.LogDebug("记忆缓存删除成功: {Key}", key);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆缓存删除失败: {Key}", key);
            return false;
        }
    }

    /// <summary>
    /// 获取记忆结果
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆结果数组，如果不存在则返回null</returns>
    public async Task<MemoryResult[]?> GetResultsAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            if (_memoryCache.TryGetValue(key, out var cachedData) && cachedData is string serializedResults)
            {
                var results = JsonSerializer.Deserialize<MemoryResult[]>(serializedResults);
                // The count is logged as 0 when the stored JSON was the literal null and
                // Deserialize returned null.
                _logger.LogDebug("从缓存获取记忆结果成功: {Key}, 数量: {Count}", key, results?.Length ?? 0);
                return results;
            }
            
            _logger.LogDebug("缓存中未找到记忆结果: {Key}", key);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "从缓存获取记忆结果失败: {Key}", key);
            return null;
        }
    }

    /// <summary>
    /// 设置记忆结果
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="results">记忆结果数组</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>设置是否成功</returns>
    public async Task<bool> SetResultsAsync(string key, MemoryResult[] results, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            var serializedResults = JsonSerializer.Serialize(results);
            var cacheExpiration = expiration ?? _options.Cache.MemoryCache.ExpirationTime;
            
            // Result arrays get a 5-minute sliding window, half the one used for single memories,
            // so unread search results drop out sooner.
            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = cacheExpiration,
                SlidingExpiration = TimeSpan.FromMinutes(5),
                Priority = CacheItemPriority.Normal
            };
            
            _memoryCache.Set(key, serializedResults, cacheOptions);
            _logger.LogDebug("记忆结果缓存设置成功: {Key}, 数量: {Count}, 过期时间: {Expiration}", key, results.Length, cacheExpiration);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆结果缓存设置失败: {Key}", key);
            return false;
        }
    }

    /// <summary>
    /// 获取记忆上下文
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆上下文，如果不存在则返回null</returns>
    public async Task<MemoryContext?> GetContextAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            if (_memoryCache.TryGetValue(key, out var cachedData) && cachedData is string serializedContext)
            {
                var context = JsonSerializer.Deserialize<MemoryContext>(serializedContext);
                _logger.LogDebug("从缓存获取记忆上下文成功: {Key}", key);
                return context;
            }
            
            _logger.LogDebug("缓存中未找到记忆上下文: {Key}", key);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "从缓存获取记忆上下文失败: {Key}", key);
            return null;
        }
    }

    /// <summary>
    /// 设置记忆上下文
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="context">记忆上下文</param>
    /// <param name="expiration">过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>设置是否成功</returns>
    public async Task<bool> SetContextAsync(string key, MemoryContext context, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            var serializedContext = JsonSerializer.Serialize(context);
            // Contexts ignore the configured lifetime and default to 15 minutes absolute.
            var cacheExpiration = expiration ?? TimeSpan.FromMinutes(15);
            
            // High priority makes these entries among the last to be removed when the cache
            // compacts under memory pressure.
            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = cacheExpiration,
                SlidingExpiration = TimeSpan.FromMinutes(5),
                Priority = CacheItemPriority.High
            };
            
            _memoryCache.Set(key, serializedContext, cacheOptions);
            _logger.LogDebug("记忆上下文缓存设置成功: {Key}, 过期时间: {Expiration}", key, cacheExpiration);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆上下文缓存设置失败: {Key}", key);
            return false;
        }
    }

    /// <summary>
    /// 清除所有记忆缓存
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清除是否成功</returns>
    public async Task<bool> ClearAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            _logger.LogWarning("清除所有缓存功能需要重新实现，当前使用默认内存缓存");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清除所有缓存失败");
            return false;
        }
    }

    /// <summary>
    /// 检查缓存是否存在
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否存在</returns>
    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // 模拟异步操作
            await Task.Delay(1, cancellationToken);
            
            // This checks presence only: an entry of any type counts, so it can be true while a
            // Get method for the same key returns null. Like the getters, the lookup counts as an
            // access, so it restarts the sliding window.
            var exists = _memoryCache.TryGetValue(key, out _);
            _logger.LogDebug("缓存存在检查: {Key}, 存在: {Exists}", key, exists);
            return exists;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "缓存存在检查失败: {Key}", key);
            return false;
        }
    }

    /// <summary>
    /// 生成记忆缓存键
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="memoryId">记忆ID</param>
    /// <returns>缓存键</returns>
    public static string GenerateMemoryCacheKey(string userId, string memoryId)
    {
        // For example, user u1 and memory m9 give memory:u1:m9.
        return $"memory:{userId}:{memoryId}";
    }

    /// <summary>
    /// 生成记忆结果缓存键
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="query">查询条件</param>
    /// <param name="maxCount">最大结果数</param>
    /// <returns>缓存键</returns>
    public static string GenerateResultsCacheKey(string userId, string query, int maxCount)
    {
        // String.GetHashCode is randomized per process in .NET Core, so the same query maps to the
        // same key only within one process run, which matches the lifetime of this in-process
        // cache.
        var queryHash = query.GetHashCode();
        // maxCount is part of the key, so the same query asked for 10 and for 20 results is cached
        // separately.
        return $"results:{userId}:{queryHash}:{maxCount}";
    }

    /// <summary>
    /// 生成记忆上下文缓存键
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="sessionId">会话ID</param>
    /// <param name="query">查询条件</param>
    /// <returns>缓存键</returns>
    public static string GenerateContextCacheKey(string userId, string sessionId, string query)
    {
        var queryHash = query.GetHashCode();
        // The session is part of the key, so the same user and query in two sessions give two
        // separate context entries.
        return $"context:{userId}:{sessionId}:{queryHash}";
    }

    /// <summary>
    /// 生成摘要缓存键
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="memoryIds">记忆ID列表</param>
    /// <param name="summaryType">摘要类型</param>
    /// <returns>缓存键</returns>
    public static string GenerateSummaryCacheKey(string userId, string[] memoryIds, SummaryType summaryType)
    {
        // The ids are joined in the given order, so [a, b] and [b, a] hash differently and produce
        // separate summary keys.
        var idsHash = string.Join(",", memoryIds).GetHashCode();
        // The enum value is formatted by its name, so each summary type gets its own key for the
        // same ids.
        return $"summary:{userId}:{idsHash}:{summaryType}";
    }
}
