/*
 * Reads and deletes rows in a PostgreSQL table named logs through Dapper over Npgsql, opening a
 * new connection from the stored string for each call. The filtered queries append fixed condition
 * fragments after a constant WHERE 1=1, and every supplied value goes in as a named parameter,
 * never as SQL text. Rows map onto LogQueryResult by column name. Statistics come back as a
 * dictionary from level to row count.
 */
using Dapper;
using Npgsql;

namespace Sydario.Logging.Services;

/// <summary>
/// 日志查询服务
/// </summary>
public class LogQueryService
{
    private readonly string _connectionString;

    public LogQueryService(string connectionString)
    {
        // Only null is rejected here.
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    }

    /// <summary>
    /// 根据条件查询日志
    /// </summary>
    public async Task<List<LogQueryResult>> QueryLogsAsync(
        DateTime? startTime = null,
        DateTime? endTime = null,
        string? level = null,
        string? module = null,
        string? userId = null,
        int limit = 1000)
    {
        // WHERE 1=1 lets every optional filter be appended with a leading AND, whether or not it
        // is the first filter.
        const string sql = @"
                SELECT 
                    id, level, category, message, timestamp, module, 
                    operation_id, user_id, exception_message, exception_stacktrace, 
                    metadata, created_at
                FROM logs
                WHERE 1=1";

        var parameters = new DynamicParameters();
        var conditions = new List<string>();

        if (startTime.HasValue)
        {
            // The start and end bounds are both inclusive.
            conditions.Add("timestamp >= @StartTime");
            parameters.Add("StartTime", startTime.Value);
        }

        if (endTime.HasValue)
        {
            conditions.Add("timestamp <= @EndTime");
            parameters.Add("EndTime", endTime.Value);
        }

        // An empty string counts the same as null: no level filter.
        if (!string.IsNullOrEmpty(level))
        {
            conditions.Add("level = @Level");
            parameters.Add("Level", level);
        }

        if (!string.IsNullOrEmpty(module))
        {
            conditions.Add("module = @Module");
            parameters.Add("Module", module);
        }

        if (!string.IsNullOrEmpty(userId))
        {
            conditions.Add("user_id = @UserId");
            parameters.Add("UserId", userId);
        }

        // Example: with level "Error" and module "Db", the query ends in "WHERE 1=1 AND level =
        // @Level AND module = @Module ORDER BY timestamp DESC LIMIT @Limit".
        var whereClause = conditions.Any() ? " AND " + string.Join(" AND ", conditions) : "";
        // Newest rows come first, capped at limit rows (default 1000). The cap is sent as a
        // parameter.
        var finalSql = sql + whereClause + " ORDER BY timestamp DESC LIMIT @Limit";
        parameters.Add("Limit", limit);

        // The connection is disposed when the method ends. Dapper opens a closed connection for
        // the call and closes it afterwards.
        using var connection = new NpgsqlConnection(_connectionString);
        var results = await connection.QueryAsync<LogQueryResult>(finalSql, parameters);
        return results.ToList();
    }

    /// <summary>
    /// 根据操作ID查询相关日志
    /// </summary>
    public async Task<List<LogQueryResult>> QueryLogsByOperationIdAsync(string operationId)
    {
        // Oldest rows come first, so the entries of one operation read in the order they happened.
        // No row cap is applied.
        const string sql = @"
                SELECT 
                    id, level, category, message, timestamp, module, 
                    operation_id, user_id, exception_message, exception_stacktrace, 
                    metadata, created_at
                FROM logs
                WHERE operation_id = @OperationId
                ORDER BY timestamp ASC";

        using var connection = new NpgsqlConnection(_connectionString);
        var results = await connection.QueryAsync<LogQueryResult>(sql, new { OperationId = operationId });
        return results.ToList();
    }

    /// <summary>
    /// 获取日志统计信息
    /// </summary>
    public async Task<Dictionary<string, int>> GetLogStatisticsAsync(
        DateTime? startTime = null,
        DateTime? endTime = null,
        string? level = null)
    {
        // Counts rows per level. The filter building works the same way as in QueryLogsAsync.
        const string sql = @"
                SELECT level, COUNT(*) as count
                FROM logs
                WHERE 1=1";

        var parameters = new DynamicParameters();
        var conditions = new List<string>();

        if (startTime.HasValue)
        {
            conditions.Add("timestamp >= @StartTime");
            parameters.Add("StartTime", startTime.Value);
        }

        if (endTime.HasValue)
        {
            conditions.Add("timestamp <= @EndTime");
            parameters.Add("EndTime", endTime.Value);
        }

        if (!string.IsNullOrEmpty(level))
        {
            conditions.Add("level = @Level");
            parameters.Add("Level", level);
        }

        var whereClause = conditions.Any() ? " AND " + string.Join(" AND ", conditions) : "";
        var finalSql = sql + whereClause + " GROUP BY level";

        using var connection = new NpgsqlConnection(_connectionString);
        // Each row maps by position to a (Level, Count) tuple. GROUP BY level yields one row per
        // level, so ToDictionary gets no duplicate keys.
        var results = await connection.QueryAsync<(string Level, int Count)>(finalSql, parameters);
        return results.ToDictionary(r => r.Level, r => r.Count);
    }

    /// <summary>
    /// 清理旧日志
    /// </summary>
    public async Task<int> CleanupOldLogsAsync(DateTime olderThan)
    {
        // Only rows stamped strictly before the cutoff are deleted, so a row stamped exactly at it
        // is kept. ExecuteAsync returns the number of rows affected.
        const string sql = "DELETE FROM logs WHERE timestamp < @OlderThan";
        
        using var connection = new NpgsqlConnection(_connectionString);
        return await connection.ExecuteAsync(sql, new { OlderThan = olderThan });
    }
}

/// <summary>
/// 日志查询结果
/// </summary>
public class LogQueryResult
{
    public long Id { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string? Module { get; set; }
    /// <summary>
    /// The underscore names match the snake_case columns, because Dapper matches names without
    /// regard to case.
    /// </summary>
    public string? Operation_Id { get; set; }
    public string? User_Id { get; set; }
    public string? Exception_Message { get; set; }
    public string? Exception_Stacktrace { get; set; }
    public string? Metadata { get; set; }
    public DateTime Created_At { get; set; }
}
