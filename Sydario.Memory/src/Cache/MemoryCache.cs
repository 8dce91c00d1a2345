using Microsoft.Extensions.Options;

namespace Sydario.Memory.Cache;

/// <summary>
/// 进程内记忆缓存（统一缓存门面）：最多 CacheOptions.MaxSize 项，满时淘汰最久未用的一项；
/// 未给过期时间时按 DefaultExpiration 过期。
/// </summary>
public class MemoryCache : IMemoryCache
{
    private readonly LRUCache<string, CacheItem<object>> _items;
    private readonly CacheOptions _options;
    private readonly object _lock = new();
    private long _hits;
    private long _misses;

    public MemoryCache(IOptions<CacheOptions> options)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        // Capacity is at least one, so a MaxSize of zero or below still holds a single entry.
        _items = new LRUCache<string, CacheItem<object>>(Math.Max(1, _options.MaxSize));
    }

    /// <inheritdoc />
    public Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class
    {
        lock (_lock)
        {
            // A live entry of a different type counts as a miss, but it stays in the cache.
            if (TryGetLive(key, out var item) && item.Value is T value)
            {
                item.UpdateAccess();
                _hits++;
                return Task.FromResult<T?>(value);
            }
            _misses++;
            return Task.FromResult<T?>(null);
        }
    }

    /// <inheritdoc />
    public Task<bool> SetAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class
    {
        var item = new CacheItem<object> { Key = key, Value = value };
        item.SetExpiration(expiration ?? _options.DefaultExpiration);
        // Setting an existing key replaces the item, and the expiration restarts from now.
        lock (_lock) _items.Set(key, item);
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task<bool> RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_lock) return Task.FromResult(_items.Remove(key));
    }

    /// <inheritdoc />
    public Task<int> ClearAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // The count includes expired items that nobody has read yet, because those are removed
            // only when they are met.
            var count = _items.Count;
            _items.Clear();
            return Task.FromResult(count);
        }
    }

    /// <inheritdoc />
    public Task<bool> ContainsAsync(string key, CancellationToken cancellationToken = default)
    {
        // An expired entry is dropped here as well, but the hit and miss counters are not touched.
        lock (_lock) return Task.FromResult(TryGetLive(key, out _));
    }

    /// <inheritdoc />
    public Task<CacheStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            return Task.FromResult(new CacheStatistics
            {
                TotalItems = _items.Count,
                HitCount = _hits,
                MissCount = _misses,
                ExpiredItems = _items.GetValues().Count(i => i.IsExpired),
                MemoryUsage = $"{_items.Count}/{_items.Capacity} items",
                LastUpdated = DateTime.UtcNow
            });
        }
    }

    /// <inheritdoc />
    public async Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class
    {
        // Get and Set each take the lock separately. Two concurrent callers can both run the
        // factory, and the last Set wins. A null result is returned without being cached, so the
        // factory runs again on the next call.
        var cached = await GetAsync<T>(key, cancellationToken);
        if (cached != null) return cached;
        var value = await factory();
        if (value != null) await SetAsync(key, value, expiration, cancellationToken);
        return value!;
    }

    // An expired item counts as absent and is dropped when met.
    private bool TryGetLive(string key, out CacheItem<object> item)
    {
        if (_items.TryGet(key, out var found) && found != null && !found.IsExpired)
        {
            item = found;
            return true;
        }
        // Only an entry that exists but has expired is removed here. A plain miss leaves the cache
        // unchanged.
        if (found != null) _items.Remove(key);
        item = null!;
        return false;
    }
}
