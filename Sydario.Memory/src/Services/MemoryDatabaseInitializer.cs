/*
 * Sets up PostgreSQL storage for the memory system in a fixed sequence: confirm the server is
 * reachable, create the "memory" database, create the memories table, then add its indexes. Each
 * step reports success as a bool, and the first false ends the sequence, so later steps never run
 * against a database or table that failed to appear. Progress text goes to the injected logger
 * and, when one is supplied, to the optional callback. All table and index statements use IF NOT
 * EXISTS, so running initialization again does not recreate them, and IsInitializedAsync
 * separately reports whether the table is present.
 */
using Sydario.PostgreSQL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Services;

/// <summary>
/// 记忆数据库初始化服务
/// </summary>
public class MemoryDatabaseInitializer
{
    private readonly IPostgreSQLService _postgreSQLService;
    private readonly IWslContainerdLogger _logger;

    public MemoryDatabaseInitializer(
        IPostgreSQLService postgreSQLService,
        IWslContainerdLogger logger)
    {
        // Null dependencies are rejected at construction, so every later method can use both
        // fields without checking them.
        _postgreSQLService = postgreSQLService ?? throw new ArgumentNullException(nameof(postgreSQLService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 初始化记忆系统数据库
    /// </summary>
    public async Task<bool> InitializeAsync(Action<string>? logCallback = null)
    {
        // Any exception thrown by the service or a helper ends in the catch below and becomes
        // false, so callers only ever see a bool from this method.
        try
        {
            logCallback?.Invoke("开始初始化记忆系统数据库...");
            _logger.LogInformation("开始初始化记忆系统数据库");

            // 检查数据库是否可用
            logCallback?.Invoke("检查数据库连接...");
            // Availability is checked against the "sydario" database, since "memory" may not exist
            // yet; a false result means the caller falls back to in-memory mode rather than
            // failing.
            var isAvailable = await _postgreSQLService.IsDatabaseAvailableAsync("sydario");
            if (!isAvailable)
            {
                logCallback?.Invoke("⚠️ PostgreSQL 数据库不可用，记忆系统将使用内存模式");
                _logger.LogWarning("PostgreSQL 数据库不可用，记忆系统将使用内存模式");
                return false;
            }

            // 创建 memory 数据库
            logCallback?.Invoke("创建 memory 数据库...");
            // The callback is passed through so the service can report its own progress on the
            // same channel the caller is watching.
            var createDbSuccess = await _postgreSQLService.CreateDatabaseAsync("memory", logCallback);
            if (!createDbSuccess)
            {
                logCallback?.Invoke("❌ 创建 memory 数据库失败");
                return false;
            }

            // 创建表
            logCallback?.Invoke("创建 memories 表...");
            // Runs only after the memory database step succeeded, because the table statement
            // targets that database by name.
            var createTableSuccess = await CreateMemoriesTableAsync(logCallback);
            if (!createTableSuccess)
            {
                logCallback?.Invoke("❌ 创建 memories 表失败");
                return false;
            }

            // 创建索引
            logCallback?.Invoke("创建数据库索引...");
            // Indexes reference the memories table, so this step must come after the table step
            // has returned true.
            var createIndexSuccess = await CreateIndexesAsync(logCallback);
            if (!createIndexSuccess)
            {
                logCallback?.Invoke("❌ 创建数据库索引失败");
                return false;
            }

            logCallback?.Invoke("✅ 记忆系统数据库初始化完成");
            _logger.LogInformation("记忆系统数据库初始化完成");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆系统数据库初始化失败");
            logCallback?.Invoke($"❌ 记忆系统数据库初始化失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 创建记忆表
    /// </summary>
    private async Task<bool> CreateMemoriesTableAsync(Action<string>? logCallback = null)
    {
        try
        {
            // created_at and last_accessed_at default to NOW() and access_count to 0, so inserts
            // may omit them. expiration_time is an INTERVAL, meaning a duration rather than a
            // point in time. type and importance are stored as integers, and tags and metadata as
            // plain TEXT.
            var createTableSql = @"
                CREATE TABLE IF NOT EXISTS memories (
                    id VARCHAR(255) PRIMARY KEY,
                    user_id VARCHAR(255) NOT NULL,
                    session_id VARCHAR(255),
                    type INTEGER NOT NULL,
                    importance INTEGER NOT NULL,
                    content TEXT NOT NULL,
                    tags TEXT,
                    metadata TEXT,
                    created_at TIMESTAMP WITH TIME ZONE NOT NULL DEFAULT NOW(),
                    last_accessed_at TIMESTAMP WITH TIME ZONE NOT NULL DEFAULT NOW(),
                    access_count INTEGER NOT NULL DEFAULT 0,
                    expiration_time INTERVAL,
                    is_compressed BOOLEAN NOT NULL DEFAULT FALSE,
                    compression_ratio REAL
                )";

            // The empty dictionary is passed because this DDL statement takes no parameters.
            await _postgreSQLService.ExecuteNonQueryAsync("memory", createTableSql, new Dictionary<string, object>());
            
            logCallback?.Invoke("✅ memories 表创建成功");
            _logger.LogInformation("memories 表创建成功");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建 memories 表失败");
            logCallback?.Invoke($"❌ 创建 memories 表失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 创建必要的索引
    /// </summary>
    private async Task<bool> CreateIndexesAsync(Action<string>? logCallback = null)
    {
        try
        {
            // The two composite indexes serve combined lookups: (user_id, session_id) filters by
            // user and then session, and (user_id, created_at DESC) lets PostgreSQL read one
            // user's rows newest first.
            var indexes = new[]
            {
                "CREATE INDEX IF NOT EXISTS idx_memories_user_id ON memories(user_id)",
                "CREATE INDEX IF NOT EXISTS idx_memories_session_id ON memories(session_id)",
                "CREATE INDEX IF NOT EXISTS idx_memories_type ON memories(type)",
                "CREATE INDEX IF NOT EXISTS idx_memories_importance ON memories(importance)",
                "CREATE INDEX IF NOT EXISTS idx_memories_created_at ON memories(created_at)",
                "CREATE INDEX IF NOT EXISTS idx_memories_last_accessed_at ON memories(last_accessed_at)",
                "CREATE INDEX IF NOT EXISTS idx_memories_expiration_time ON memories(expiration_time)",
                "CREATE INDEX IF NOT EXISTS idx_memories_user_session ON memories(user_id, session_id)",
                "CREATE INDEX IF NOT EXISTS idx_memories_user_created ON memories(user_id, created_at DESC)"
            };

            // Statements run one at a time. If one throws, the indexes created before it remain,
            // and a rerun skips them because of IF NOT EXISTS.
            foreach (var indexSql in indexes)
            {
                await _postgreSQLService.ExecuteNonQueryAsync("memory", indexSql, new Dictionary<string, object>());
            }
            
            logCallback?.Invoke("✅ 数据库索引创建成功");
            _logger.LogInformation("数据库索引创建成功");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建数据库索引失败");
            logCallback?.Invoke($"❌ 创建数据库索引失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 检查数据库是否已初始化
    /// </summary>
    public async Task<bool> IsInitializedAsync()
    {
        try
        {
            var sql = @"
                SELECT EXISTS (
                    SELECT FROM information_schema.tables 
                    WHERE table_schema = 'public' 
                    AND table_name = 'memories'
                )";

            // The query runs against the memory database, not the sydario database. If it throws,
            // the catch below reports false rather than raising.
            var result = await _postgreSQLService.ExecuteQueryAsync<Dictionary<string, object>>("memory", sql, new Dictionary<string, object>());
            
            if (result != null && result.Any())
            {
                var row = result.First();
                // EXISTS yields one row with a single column, so the first value is read
                // regardless of its column name. The pattern match returns true only for a boolean
                // true; any other value or type gives false.
                var exists = row.Values.First();
                return exists is bool boolValue && boolValue;
            }
            
            return false;
        }
        catch (Exception ex)
        {
            // This method has no callback parameter, so a failure here is recorded only in the
            // logger.
            _logger.LogError(ex, "检查数据库初始化状态失败");
            return false;
        }
    }
}
