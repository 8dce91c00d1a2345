/*
 * Stores profile layers as an append-only history: each upsert retires the active row of the same
 * user, key and scope and inserts a new active row. With a PostgreSQL service, the table and index
 * are created on first use; without one, a locked in-process list with the same active flags plays
 * that role. Reads return copies, oldest first for active layers and newest first for history.
 * Read failures are logged and turned into empty lists, while write failures reach the caller.
 */
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Profile;

/// <summary>
/// Agent profile layers in the table agent_profile_layers (created if missing). Without a
/// PostgreSQL service the layers are kept in the process.
/// </summary>
public sealed class AgentProfileRepository : IAgentProfileRepository
{
    private const string DatabaseName = "sydario";

    /// <summary>
    /// The index matches the history query, which reads the rows of one user and key, newest first.
    /// </summary>
    private const string SchemaSql = @"
        CREATE TABLE IF NOT EXISTS agent_profile_layers (
            id UUID PRIMARY KEY,
            user_id TEXT NOT NULL,
            layer_key TEXT NOT NULL,
            scope TEXT NOT NULL DEFAULT 'global',
            content JSONB NOT NULL,
            source TEXT,
            confidence DOUBLE PRECISION NOT NULL DEFAULT 0,
            is_active BOOLEAN NOT NULL DEFAULT TRUE,
            created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
        );
        CREATE INDEX IF NOT EXISTS idx_agent_profile_layers_user_key
            ON agent_profile_layers(user_id, layer_key, created_at DESC);";

    /// <summary>
    /// Aliases map the columns onto AgentProfileLayer properties. The JSONB content is cast to
    /// text, and a null source becomes an empty string.
    /// </summary>
    private const string LayerColumns = @"
        id AS Id, user_id AS UserId, layer_key AS LayerKey, scope AS Scope, content::text AS ContentJson,
        COALESCE(source, '') AS Source, confidence AS Confidence, created_at AS CreatedAt";

    private readonly IPostgreSQLService? _pg;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// The lock and the volatile _schemaReady flag together form a double-checked guard, so the
    /// schema SQL runs once per instance after it first succeeds.
    /// </summary>
    private readonly SemaphoreSlim _schemaLock = new(1, 1);
    /// <summary>
    /// Users whose seed check has completed in this instance; it only skips repeated checks and is
    /// not persisted.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seededUsers = new(StringComparer.Ordinal);
    // In-process store when no PostgreSQL service is given: every layer ever written, with its active flag.
    private readonly List<(AgentProfileLayer Layer, bool Active)> _memory = new();
    private volatile bool _schemaReady;

    public AgentProfileRepository(IWslContainerdLogger logger, IPostgreSQLService? pgService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pg = pgService;
    }

    public async Task EnsureSchemaSeededAsync(CancellationToken cancellationToken = default)
    {
        if (_pg == null || _schemaReady)
            return;

        await _schemaLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The flag is checked again under the lock because another caller may have finished
            // creation while this one waited. If the SQL throws, the flag stays false and the next
            // call tries again.
            if (_schemaReady)
                return;
            await _pg.ExecuteNonQueryAsync(DatabaseName, SchemaSql).ConfigureAwait(false);
            _schemaReady = true;
        }
        finally
        {
            _schemaLock.Release();
        }
    }

    public async Task EnsureUserSeedAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId) || _seededUsers.ContainsKey(userId))
            return;

        // A new user starts with the default reply style; identity layers come only from the user.
        var history = await GetLayerHistoryAsync(userId, AgentProfileKeys.StyleReply, 1, cancellationToken).ConfigureAwait(false);
        // Any style.reply layer counts, active or retired, so a user who once had one is not
        // seeded again. A failed history read returns an empty list, which also leads to a seed
        // write.
        if (history.Count == 0)
        {
            await UpsertLayerAsync(new AgentProfileLayer
            {
                UserId = userId,
                LayerKey = AgentProfileKeys.StyleReply,
                ContentJson = JsonSerializer.Serialize(new { tone = "helpful_concise", detail_level = "medium" }),
                Source = "seed",
                Confidence = 0.6,
                Scope = "global"
            }, cancellationToken).ConfigureAwait(false);
        }

        // The user is marked only after the check and any seed write complete; an exception from
        // the upsert leaves the user unmarked, so a later call checks again.
        _seededUsers[userId] = 1;
    }

    public async Task<IReadOnlyList<AgentProfileLayer>> GetActiveLayersAsync(
        string userId,
        string scope,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return Array.Empty<AgentProfileLayer>();
        // A blank scope is treated as global, which matches the default applied on write.
        var s = string.IsNullOrWhiteSpace(scope) ? "global" : scope;

        if (_pg == null)
        {
            // Copies are returned so callers cannot change stored layers. The order is insertion
            // order, which is oldest first, like the SQL ORDER BY created_at, id.
            lock (_memory)
            {
                return _memory
                    .Where(e => e.Active && e.Layer.UserId == userId && e.Layer.Scope == s)
                    .Select(e => Copy(e.Layer))
                    .ToList();
            }
        }

        try
        {
            await EnsureSchemaSeededAsync(cancellationToken).ConfigureAwait(false);
            var rows = await _pg.ExecuteQueryAsync<AgentProfileLayer>(
                DatabaseName,
                $@"SELECT {LayerColumns}
                   FROM agent_profile_layers
                   WHERE user_id = @UserId AND scope = @Scope AND is_active = TRUE
                   ORDER BY created_at, id;",
                new { UserId = userId, Scope = s }).ConfigureAwait(false);
            return rows.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取 agent_profile_layers 失败: {Error}", ex.Message);
            return Array.Empty<AgentProfileLayer>();
        }
    }

    public async Task UpsertLayerAsync(AgentProfileLayer layer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layer);
        if (string.IsNullOrWhiteSpace(layer.UserId) || string.IsNullOrWhiteSpace(layer.LayerKey))
            throw new ArgumentException("UserId and LayerKey are required.", nameof(layer));

        // The caller's object is not modified. The stored copy gets a new Id and the current UTC
        // time, so every upsert adds a new row even when the content is unchanged.
        var stored = Copy(layer);
        stored.Id = Guid.NewGuid();
        stored.Scope = string.IsNullOrWhiteSpace(layer.Scope) ? "global" : layer.Scope;
        stored.ContentJson = string.IsNullOrWhiteSpace(layer.ContentJson) ? "{}" : layer.ContentJson;
        stored.CreatedAt = DateTime.UtcNow;

        if (_pg == null)
        {
            lock (_memory)
            {
                // Under the list lock, every active entry with the same user, key and scope is
                // flagged inactive before the new entry is appended, matching the SQL path.
                for (var i = 0; i < _memory.Count; i++)
                {
                    var e = _memory[i];
                    if (e.Active && e.Layer.UserId == stored.UserId && e.Layer.LayerKey == stored.LayerKey && e.Layer.Scope == stored.Scope)
                        _memory[i] = (e.Layer, false);
                }
                _memory.Add((stored, true));
            }
            return;
        }

        // Unlike the reads, the write has no catch, so schema or SQL errors reach the caller.
        await EnsureSchemaSeededAsync(cancellationToken).ConfigureAwait(false);
        // One statement: the previous active layer is kept as history and the new one becomes active.
        await _pg.ExecuteNonQueryAsync(
            DatabaseName,
            @"WITH retired AS (
                  UPDATE agent_profile_layers SET is_active = FALSE
                  WHERE user_id = @UserId AND layer_key = @LayerKey AND scope = @Scope AND is_active = TRUE)
              INSERT INTO agent_profile_layers (id, user_id, layer_key, scope, content, source, confidence, is_active, created_at)
              VALUES (@Id, @UserId, @LayerKey, @Scope, CAST(@ContentJson AS JSONB), @Source, @Confidence, TRUE, @CreatedAt);",
            new
            {
                stored.Id,
                stored.UserId,
                stored.LayerKey,
                stored.Scope,
                stored.ContentJson,
                stored.Source,
                stored.Confidence,
                stored.CreatedAt
            }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AgentProfileLayer>> GetLayerHistoryAsync(
        string userId,
        string layerKey,
        int limit,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(layerKey))
            return Array.Empty<AgentProfileLayer>();
        // The limit is clamped to 1..200, so 0 becomes 1 and 500 becomes 200. Scope is not
        // filtered, so the history covers every scope of the key in both paths.
        var max = Math.Clamp(limit, 1, 200);

        if (_pg == null)
        {
            lock (_memory)
            {
                // Reversing insertion order gives newest first. Take runs before Copy, so only the
                // returned entries are copied.
                return _memory
                    .Where(e => e.Layer.UserId == userId && e.Layer.LayerKey == layerKey)
                    .Select(e => e.Layer)
                    .Reverse()
                    .Take(max)
                    .Select(Copy)
                    .ToList();
            }
        }

        try
        {
            await EnsureSchemaSeededAsync(cancellationToken).ConfigureAwait(false);
            var rows = await _pg.ExecuteQueryAsync<AgentProfileLayer>(
                DatabaseName,
                $@"SELECT {LayerColumns}
                   FROM agent_profile_layers
                   WHERE user_id = @UserId AND layer_key = @LayerKey
                   ORDER BY created_at DESC, id
                   LIMIT @Limit;",
                new { UserId = userId, LayerKey = layerKey, Limit = max }).ConfigureAwait(false);
            return rows.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取 agent_profile_layers 历史失败: {Error}", ex.Message);
            return Array.Empty<AgentProfileLayer>();
        }
    }

    /// <summary>
    /// Field-by-field copy; every property is a string, number, Guid or DateTime, so the copy
    /// shares no mutable state with the stored layer.
    /// </summary>
    private static AgentProfileLayer Copy(AgentProfileLayer l) => new()
    {
        Id = l.Id,
        UserId = l.UserId,
        LayerKey = l.LayerKey,
        Scope = l.Scope,
        ContentJson = l.ContentJson,
        Source = l.Source,
        Confidence = l.Confidence,
        CreatedAt = l.CreatedAt
    };
}
