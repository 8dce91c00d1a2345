using System.Text.Json;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using Sydario.Memory.Configuration;

namespace Sydario.Memory.Cache;

/// <summary>
/// Redis 缓存（可选）：值以 JSON 字符串存于 RedisCacheOptions.Database 号库；
/// 未给过期时间时按 RedisCacheOptions.ExpirationTime 过期。
/// </summary>
public class RedisCache : IRedisCache
{
    private readonly IConnectionMultiplexer _connection;
    private readonly RedisCacheOptions _options;

    public RedisCache(IConnectionMultiplexer connection, IOptions<RedisCacheOptions> options)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// The configured database number is resolved on every call. The multiplexer is shared and
    /// owned by the caller.
    /// </summary>
    private IDatabase Db => _connection.GetDatabase(_options.Database);

    // The primaries behind the connection (keys and statistics are read from these).
    private IEnumerable<IServer> Servers => _connection.GetEndPoints()
        .Select(e => _connection.GetServer(e))
        .Where(s => s.IsConnected && !s.IsReplica);

    /// <inheritdoc />
    public bool IsConnected => _connection.IsConnected;

    /// <inheritdoc />
    public Task<bool> SetAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class
        => Db.StringSetAsync(key, JsonSerializer.Serialize(value), expiration ?? _options.ExpirationTime);

    /// <inheritdoc />
    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class
    {
        var json = await Db.StringGetAsync(key);
        // A missing key and a stored empty string both read as null. Malformed JSON throws from
        // the deserializer.
        return json.IsNullOrEmpty ? null : JsonSerializer.Deserialize<T>(json.ToString());
    }

    /// <inheritdoc />
    public Task<bool> RemoveAsync(string key, CancellationToken cancellationToken = default) => Db.KeyDeleteAsync(key);

    /// <inheritdoc />
    public async Task<int> SetManyAsync<T>(Dictionary<string, T> items, TimeSpan? expiration = null, CancellationToken cancellationToken = default)
    {
        // Each write is sent concurrently with its own expiry, so the batch is not atomic. A
        // failure partway through leaves the earlier keys written. The result counts the writes
        // that Redis reported as set.
        var results = await Task.WhenAll(items.Select(kv =>
            Db.StringSetAsync(kv.Key, JsonSerializer.Serialize(kv.Value), expiration ?? _options.ExpirationTime)));
        return results.Count(r => r);
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, T?>> GetManyAsync<T>(string[] keys, CancellationToken cancellationToken = default)
    {
        // This is a single multi-key read, and the returned values line up with the keys by index.
        // If a key is repeated, it appears once in the result.
        var values = await Db.StringGetAsync(keys.Select(k => (RedisKey)k).ToArray());
        var result = new Dictionary<string, T?>();
        for (var i = 0; i < keys.Length; i++)
            result[keys[i]] = values[i].IsNullOrEmpty ? default : JsonSerializer.Deserialize<T>(values[i].ToString());
        return result;
    }

    /// <inheritdoc />
    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default) => Db.KeyExistsAsync(key);

    /// <inheritdoc />
    public Task<bool> ContainsAsync(string key, CancellationToken cancellationToken = default) => Db.KeyExistsAsync(key);

    /// <inheritdoc />
    public Task<bool> ExpireAsync(string key, TimeSpan expiration, CancellationToken cancellationToken = default)
        => Db.KeyExpireAsync(key, expiration);

    /// <inheritdoc />
    public Task<TimeSpan?> GetTimeToLiveAsync(string key, CancellationToken cancellationToken = default) => Db.KeyTimeToLiveAsync(key);

    /// <inheritdoc />
    public Task<long> IncrementAsync(string key, long value = 1, CancellationToken cancellationToken = default)
        => Db.StringIncrementAsync(key, value);

    /// <inheritdoc />
    public Task<long> DecrementAsync(string key, long value = 1, CancellationToken cancellationToken = default)
        => Db.StringDecrementAsync(key, value);

    /// <inheritdoc />
    public async Task<string[]> GetKeysAsync(string pattern, CancellationToken cancellationToken = default)
    {
        var keys = new List<string>();
        foreach (var server in Servers)
            await foreach (var key in server.KeysAsync(_options.Database, pattern).WithCancellation(cancellationToken))
                keys.Add(key.ToString());
        // A SCAN-based key listing can return the same key more than once, and so can several
        // primaries. Distinct keeps each key only once.
        return keys.Distinct().ToArray();
    }

    /// <inheritdoc />
    public async Task<int> ClearAsync(CancellationToken cancellationToken = default)
    {
        // This deletes every key in the configured database that the primaries list, including
        // keys written by other code. Keys created after the scan are kept.
        var keys = await GetKeysAsync("*", cancellationToken);
        if (keys.Length == 0) return 0;
        // Multi-key DEL returns how many keys were actually deleted. Keys that expire between the
        // scan and the delete are not counted.
        return (int)await Db.KeyDeleteAsync(keys.Select(k => (RedisKey)k).ToArray());
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, string>> GetServerInfoAsync(CancellationToken cancellationToken = default)
    {
        // Fields with the same name from different servers overwrite each other, so with several
        // primaries each value comes from the last server read.
        var info = new Dictionary<string, string>();
        foreach (var server in Servers)
            foreach (var group in await server.InfoAsync())
                foreach (var pair in group)
                    info[pair.Key] = pair.Value;
        return info;
    }

    /// <inheritdoc />
    public async Task<CacheStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        // Hits, misses, memory and clients come from server INFO. They are server-wide counters,
        // not figures for this database or this client.
        var info = await GetServerInfoAsync(cancellationToken);
        long total = 0;
        // The key total sums DBSIZE over the connected primaries only. Replicas and disconnected
        // servers are skipped.
        foreach (var server in Servers) total += await server.DatabaseSizeAsync(_options.Database);
        return new CacheStatistics
        {
            TotalKeys = (int)total,
            HitCount = long.TryParse(info.GetValueOrDefault("keyspace_hits"), out var hits) ? hits : 0,
            MissCount = long.TryParse(info.GetValueOrDefault("keyspace_misses"), out var misses) ? misses : 0,
            MemoryUsage = info.GetValueOrDefault("used_memory_human") ?? "Unknown",
            ConnectedClients = info.GetValueOrDefault("connected_clients") ?? "Unknown",
            TotalCommandsProcessed = info.GetValueOrDefault("total_commands_processed") ?? "Unknown",
            LastUpdated = DateTime.UtcNow
        };
    }

    /// <inheritdoc />
    public async Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default) where T : class
    {
        // This does not run atomically. Concurrent callers can each run the factory, and a null
        // result is not cached.
        var cached = await GetAsync<T>(key, cancellationToken);
        if (cached != null) return cached;
        var value = await factory();
        if (value != null) await SetAsync(key, value, expiration, cancellationToken);
        return value!;
    }
}
