using System.Text.Json;
using Dapper;
using Npgsql;
using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;

namespace Sydario.Logging.Transports;

/// <summary>
/// PostgreSQL 日志传输器：写入 logs 表（LogQueryService / LogCleanupService 读取的表），首次使用时建表
/// </summary>
public class PostgreSQLLogTransport : ILogTransport
{
    // 列与 LogQueryService 读取的列一致；时间列为 timestamptz，以便与清理时的 UTC 截止时间比较。
    private const string CreateTableSql = @"
        CREATE TABLE IF NOT EXISTS logs (
            id BIGSERIAL PRIMARY KEY,
            level TEXT NOT NULL,
            category TEXT NOT NULL,
            message TEXT NOT NULL,
            timestamp TIMESTAMPTZ NOT NULL,
            module TEXT,
            operation_id TEXT,
            user_id TEXT,
            exception_message TEXT,
            exception_stacktrace TEXT,
            metadata JSONB,
            created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
        )";

    /// <summary>
    /// Metadata arrives as a JSON string or null. The cast stores it as JSONB, and null becomes SQL
    /// NULL.
    /// </summary>
    private const string InsertSql = @"
        INSERT INTO logs (level, category, message, timestamp, module, operation_id, user_id,
                          exception_message, exception_stacktrace, metadata)
        VALUES (@Level, @Category, @Message, @Timestamp, @Module, @OperationId, @UserId,
                @ExceptionMessage, @ExceptionStacktrace, CAST(@Metadata AS JSONB))";

    private static readonly object TableLock = new();
    private readonly string _connectionString;
    /// <summary>
    /// This flag belongs to each instance but the lock is static. Every new transport therefore
    /// runs the CREATE once, and all of them queue on the same lock.
    /// </summary>
    private bool _tableReady;

    public PostgreSQLLogTransport(string connectionString)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    }

    public string Name => "PostgreSQL";

    public bool IsEnabled { get; set; } = true;

    public LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    /// <summary>
    /// 写入单条日志
    /// </summary>
    public void Transport(LogEntry entry)
    {
        // Single entries go through the batch path, so level filtering and table creation happen
        // in one place.
        TransportBatch(new[] { entry });
    }

    /// <summary>
    /// 批量写入日志（低于最小级别的条目跳过）
    /// </summary>
    public void TransportBatch(IEnumerable<LogEntry> entries)
    {
        if (!IsEnabled)
            return;

        // The filtered rows are materialised first, so a batch whose entries are all filtered out
        // opens no connection at all.
        var rows = entries.Where(e => e.Level >= MinimumLevel).Select(ToRow).ToList();
        if (rows.Count == 0)
            return;

        using var connection = new NpgsqlConnection(_connectionString);
        EnsureTable(connection);
        // Dapper runs the insert once for each row object in the list, and the batch is not
        // wrapped in a transaction.
        connection.Execute(InsertSql, rows);
    }

    public void Flush()
    {
        // 每条日志即时写入，无缓冲
    }

    public void Dispose()
    {
    }

    private void EnsureTable(NpgsqlConnection connection)
    {
        // 同一进程内串行建表，避免并发 CREATE TABLE IF NOT EXISTS 冲突
        lock (TableLock)
        {
            if (_tableReady)
                return;
            connection.Execute(CreateTableSql);
            // The flag is set only after the CREATE succeeds. If the CREATE throws, the exception
            // propagates and the next write tries again.
            _tableReady = true;
        }
    }

    /// <summary>
    /// Level and Category are stored as enum names, and the timestamp is converted to UTC for the
    /// timestamptz column. Empty metadata becomes NULL rather than "{}".
    /// </summary>
    private static object ToRow(LogEntry entry) => new
    {
        Level = entry.Level.ToString(),
        Category = entry.Category.ToString(),
        entry.Message,
        Timestamp = entry.Timestamp.ToUniversalTime(),
        entry.Module,
        entry.OperationId,
        entry.UserId,
        ExceptionMessage = entry.Exception?.Message,
        ExceptionStacktrace = entry.Exception?.StackTrace,
        Metadata = entry.Metadata.Count > 0 ? JsonSerializer.Serialize(entry.Metadata) : null
    };
}
