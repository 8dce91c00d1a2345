/*
 * Stores strategy packs in the PostgreSQL database "sydario": packs as JSONB rows in
 * routing_strategy_packs, and per-user assignments in user_routing_strategy. Saving a user pack
 * marks the user's earlier active assignments superseded before attaching the new one, and reading
 * picks the newest active assignment. Every method does nothing, or returns null, when no database
 * service was given or the database reports it is unavailable. Each method catches and logs its
 * exceptions instead of throwing them.
 */
using System.Text.Json;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Policy;

/// <summary>路由策略包持久化</summary>
public sealed class RoutingStrategyRepository
{
    private const string DatabaseName = "sydario";
    private readonly IPostgreSQLService? _pgService;
    private readonly IWslContainerdLogger _logger;

    public RoutingStrategyRepository(IWslContainerdLogger logger, IPostgreSQLService? pgService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pgService = pgService;
    }

    /// <summary>
    /// The seed runs only when no factory row with pack_key factory-default exists, so repeated
    /// calls insert it once.
    /// </summary>
    public async Task EnsureSeedFactoryAsync(CancellationToken cancellationToken = default)
    {
        if (_pgService is null)
            return;

        try
        {
            var available = await _pgService.IsDatabaseAvailableAsync(DatabaseName).ConfigureAwait(false);
            if (!available)
                return;

            const string existsSql = @"
                SELECT COUNT(*)::int FROM routing_strategy_packs
                WHERE pack_key = @PackKey AND is_factory = true;";

            var count = await _pgService.ExecuteScalarAsync<int>(
                DatabaseName,
                existsSql,
                new { PackKey = "factory-default" }).ConfigureAwait(false);

            if (count > 0)
                return;

            var factory = FactoryRoutingStrategyPack.CreateDefault();
            // The whole pack, rules included, is serialized into the content column, and the query
            // casts it to JSONB.
            var json = JsonSerializer.Serialize(factory);
            const string insertSql = @"
                INSERT INTO routing_strategy_packs (id, pack_key, version, content, is_factory, created_at)
                VALUES (@Id, @PackKey, @Version, CAST(@Content AS JSONB), true, NOW());";

            await _pgService.ExecuteNonQueryAsync(
                DatabaseName,
                insertSql,
                new
                {
                    Id = Guid.NewGuid(),
                    PackKey = factory.Id,
                    factory.Version,
                    Content = json
                }).ConfigureAwait(false);

            _logger.LogInformation("已写入出厂路由策略包 seed");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("出厂策略包 seed 失败: {Error}", ex.Message);
        }
    }

    public async Task<RoutingStrategyPack?> GetUserOverrideAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (_pgService is null || string.IsNullOrWhiteSpace(userId))
            return null;

        try
        {
            var available = await _pgService.IsDatabaseAvailableAsync(DatabaseName).ConfigureAwait(false);
            if (!available)
                return null;

            // Takes the user's newest active assignment and joins it to its pack row; older or
            // superseded assignments are ignored.
            const string sql = @"
                SELECT p.content::text AS content, p.version AS version, p.pack_key AS pack_key
                FROM user_routing_strategy u
                JOIN routing_strategy_packs p ON p.id = u.pack_version_id
                WHERE u.user_id = @UserId AND u.status = 'active'
                ORDER BY u.created_at DESC
                LIMIT 1;";

            var rows = await _pgService.ExecuteQueryAsync<UserPackRow>(
                DatabaseName,
                sql,
                new { UserId = userId }).ConfigureAwait(false);

            var row = rows.FirstOrDefault();
            // No row, or a row with null content, means there is no override.
            if (row?.Content is null)
                return null;

            // The row's version and pack_key override the values in the JSON, so the stored
            // columns win; a null pack_key keeps the JSON Id. Malformed JSON throws and ends in
            // the catch, which returns null.
            var pack = JsonSerializer.Deserialize<RoutingStrategyPack>(row.Content);
            if (pack is not null)
            {
                pack.Version = row.Version;
                pack.Id = row.PackKey ?? pack.Id;
            }

            return pack;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取用户策略覆盖失败: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the new pack row's Id, or null if the service is missing, the database is
    /// unavailable, or any step fails.
    /// </summary>
    public async Task<Guid?> SaveUserPackAsync(string userId, RoutingStrategyPack pack, CancellationToken cancellationToken = default)
    {
        if (_pgService is null)
            return null;

        try
        {
            var available = await _pgService.IsDatabaseAvailableAsync(DatabaseName).ConfigureAwait(false);
            if (!available)
                return null;

            // This Id is both the pack row's key and the pack_version_id the assignment refers to;
            // pack.Id is stored only as pack_key.
            var packId = Guid.NewGuid();
            var json = JsonSerializer.Serialize(pack);

            const string insertPackSql = @"
                INSERT INTO routing_strategy_packs (id, pack_key, version, content, is_factory, created_at)
                VALUES (@Id, @PackKey, @Version, CAST(@Content AS JSONB), false, NOW());";

            await _pgService.ExecuteNonQueryAsync(
                DatabaseName,
                insertPackSql,
                new { Id = packId, PackKey = pack.Id, pack.Version, Content = json }).ConfigureAwait(false);

            // Old assignments must be superseded before the new one is attached; in the reverse
            // order this update would also supersede the row just inserted.
            const string supersedeSql = @"
                UPDATE user_routing_strategy SET status = 'superseded'
                WHERE user_id = @UserId AND status = 'active';";

            await _pgService.ExecuteNonQueryAsync(
                DatabaseName,
                supersedeSql,
                new { UserId = userId }).ConfigureAwait(false);

            const string attachSql = @"
                INSERT INTO user_routing_strategy (user_id, pack_version_id, status, created_at)
                VALUES (@UserId, @PackVersionId, 'active', NOW());";

            await _pgService.ExecuteNonQueryAsync(
                DatabaseName,
                attachSql,
                new { UserId = userId, PackVersionId = packId }).ConfigureAwait(false);

            return packId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("保存用户策略包失败: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Row shape read by GetUserOverrideAsync.
    /// </summary>
    private sealed class UserPackRow
    {
        public string? Content { get; set; }

        public int Version { get; set; }

        public string? PackKey { get; set; }
    }
}
