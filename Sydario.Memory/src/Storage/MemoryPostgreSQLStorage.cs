/*
 * Stores MemoryItem records as rows of a PostgreSQL memories table, sending every statement
 * through IPostgreSQLService with "memory" as the first argument. On the way in, enums become
 * integers and tags and metadata become JSON text. On the way out, rows are rebuilt by one of two
 * MapDataRowToMemoryItem overloads: a lenient one for dynamic rows and a strict one for dictionary
 * rows. QueryAsync joins BuildQuerySql and BuildQueryParameters, which must test the same
 * MemoryQuery fields so that every placeholder gets a value. Expiry is never stored as a flag; it
 * is worked out in SQL as created_at + expiration_time compared with NOW(). Each public method
 * logs and rethrows any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Options;
using WslContainerd.Logging.Abstractions;
using Sydario.Memory.Models;
using Sydario.Memory.Configuration;
using Sydario.PostgreSQL;

namespace Sydario.Memory.Storage;

/// <summary>
/// PostgreSQL 记忆存储实现
/// </summary>
public class MemoryPostgreSQLStorage : IMemoryStorage
{
    /// <summary>
    /// All database work goes through this service, and every call in this class passes "memory" as
    /// its first argument.
    /// </summary>
    private readonly IPostgreSQLService _postgreSQLService;
    private readonly IWslContainerdLogger _logger;
    private readonly MemorySystemOptions _options;

    /// <summary>
    /// 初始化记忆存储
    /// </summary>
    public MemoryPostgreSQLStorage(
        IPostgreSQLService postgreSQLService,
        IWslContainerdLogger logger,
        IOptions<MemorySystemOptions> options)
    {
        _postgreSQLService = postgreSQLService ?? throw new ArgumentNullException(nameof(postgreSQLService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A null options object and a null Value both throw ArgumentNullException, so _options is
        // never null after construction.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// 存储记忆
    /// </summary>
    public async Task<string> StoreAsync(MemoryItem memory, CancellationToken cancellationToken = default)
    {
        // Any failure is logged with the item's id and rethrown, so callers still see the original
        // exception.
        try
        {
            // 确保ID已生成
            if (string.IsNullOrWhiteSpace(memory.Id))
            {
                // This assignment mutates the caller's object, so after a successful call the
                // caller's MemoryItem carries the generated id as well.
                memory.Id = Guid.NewGuid().ToString();
            }

            _logger.LogDebug("开始存储记忆: {0}, 类型: {1}, 重要性: {2}", memory.Id, memory.Type, memory.Importance);

            // The column list and the VALUES list must stay in the same order. Each @name must
            // match a key added to parameters below, or the insert fails.
            const string query = @"
                INSERT INTO memories (
                    id, user_id, session_id, type, importance, content, tags, metadata, 
                    created_at, last_accessed_at, access_count, expiration_time, 
                    is_compressed, compression_ratio
                ) VALUES (
                    @id, @userId, @sessionId, @type, @importance, @content, @tags, @metadata,
                    @createdAt, @lastAccessedAt, @accessCount, @expirationTime,
                    @isCompressed, @compressionRatio
                )";

            // 明确指定参数类型以确保与PostgreSQL正确通信
            var parameters = new DynamicParameters();
            parameters.Add("id", memory.Id, System.Data.DbType.String);
            parameters.Add("userId", memory.UserId, System.Data.DbType.String);
            // A null SessionId is bound as null here. UpdateAsync and StoreBatchAsync substitute
            // DBNull.Value themselves instead.
            parameters.Add("sessionId", memory.SessionId, System.Data.DbType.String);
            // Type and importance are stored as their integer enum values. Renumbering either enum
            // would change the meaning of rows that already exist.
            parameters.Add("type", (int)memory.Type, System.Data.DbType.Int32);
            parameters.Add("importance", (int)memory.Importance, System.Data.DbType.Int32);
            parameters.Add("content", memory.Content, System.Data.DbType.String);
            // Tags and metadata go into the table as JSON text. The read paths parse them back,
            // and QueryAsync casts metadata to jsonb, so the text must stay valid JSON for turn
            // filtering to work.
            parameters.Add("tags", memory.GetTagsJson(), System.Data.DbType.String);
            parameters.Add("metadata", memory.GetMetadataJson(), System.Data.DbType.String);
            
            // 确保时间格式正确（转换为UTC并明确指定为DateTime类型）
            var createdAtUtc = DateTime.SpecifyKind(memory.CreatedAt.ToUniversalTime(), DateTimeKind.Utc);
            // Both timestamps are converted to UTC before binding. A value of Unspecified kind is
            // treated as local time by ToUniversalTime, so callers should pass UTC or Local
            // values.
            var lastAccessedAtUtc = DateTime.SpecifyKind(memory.LastAccessedAt.ToUniversalTime(), DateTimeKind.Utc);
            // For example, a Local value of 10:00 on a machine at UTC+8 is stored as 02:00 with
            // Utc kind.
            parameters.Add("createdAt", createdAtUtc, System.Data.DbType.DateTime);
            parameters.Add("lastAccessedAt", lastAccessedAtUtc, System.Data.DbType.DateTime);
            
            // AccessCount is written as given. Later increments happen in SQL through
            // UpdateAccessInfoAsync.
            parameters.Add("accessCount", memory.AccessCount, System.Data.DbType.Int32);
            // This parameter is bound without an explicit DbType, so its database type is inferred
            // from the TimeSpan? value. A null value is passed as a plain null.
            parameters.Add("expirationTime", memory.ExpirationTime);
            parameters.Add("isCompressed", memory.IsCompressed, System.Data.DbType.Boolean);
            // CompressionRatio is bound as a single-precision float.
            parameters.Add("compressionRatio", memory.CompressionRatio, System.Data.DbType.Single);

            // The affected-row count is ignored. Success means only that no exception was thrown,
            // and the id returned is the one now on the item.
            await _postgreSQLService.ExecuteNonQueryAsync("memory", query, parameters);

            _logger.LogInformation("记忆存储成功: {0}", memory.Id);
            return memory.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆存储失败: {0}", memory.Id);
            throw;
        }
    }

    /// <summary>
    /// 获取记忆
    /// </summary>
    public async Task<MemoryItem?> GetAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        // Builds a list of lookups and runs them in order until one returns a row. Each lookup
        // pairs a query text with its parameters at the same index.
        try
        {
            // 构建多种可能的查询格式
            var queryFormats = new List<string>();
            // parametersList grows in step with queryFormats, so index i of one always pairs with
            // index i of the other.
            var parametersList = new List<object>();
            
            // 完全只查询ID，避免任何其他条件干扰
            queryFormats.Add(@"
                SELECT id, user_id, session_id, type, importance, content, tags, metadata,
                       created_at, last_accessed_at, access_count, expiration_time,
                       is_compressed, compression_ratio
                FROM memories 
                WHERE id = @memoryId");
            // The first lookup always uses memoryId exactly as passed, even when it is null.
            parametersList.Add(new { memoryId = memoryId });
            
            // UUID格式转换（如果没有连字符）
            if (memoryId?.Length == 32 && !memoryId.Contains("-"))
            {
                // Splits the string 8-4-4-4-12, so "aaaaaaaabbbbccccddddeeeeeeeeeeee" becomes
                // "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee". The characters are not checked to be
                // hex.
                var uuidWithDashes = $"{memoryId.Substring(0, 8)}-{memoryId.Substring(8, 4)}-{memoryId.Substring(12, 4)}-{memoryId.Substring(16, 4)}-{memoryId.Substring(20, 12)}";
                queryFormats.Add(@"
                    SELECT id, user_id, session_id, type, importance, content, tags, metadata,
                           created_at, last_accessed_at, access_count, expiration_time,
                           is_compressed, compression_ratio
                    FROM memories 
                    WHERE id = @memoryId");
                parametersList.Add(new { memoryId = uuidWithDashes });
                _logger.LogInformation("尝试UUID格式查询: {0} -> {1}", memoryId, uuidWithDashes);
            }
            
            // 如果带连字符的UUID，尝试无连字符
            if (memoryId?.Length == 36 && memoryId.Contains("-"))
            {
                // Every dash is removed. A standard dashed UUID of 36 characters becomes 32
                // characters.
                var uuidWithoutDashes = memoryId.Replace("-", "");
                queryFormats.Add(@"
                    SELECT id, user_id, session_id, type, importance, content, tags, metadata,
                           created_at, last_accessed_at, access_count, expiration_time,
                           is_compressed, compression_ratio
                    FROM memories 
                    WHERE id = @memoryId");
                parametersList.Add(new { memoryId = uuidWithoutDashes });
                _logger.LogInformation("尝试十六进制格式查询: {0} -> {1}", memoryId, uuidWithoutDashes);
            }

            // 记录输入参数类型
            _logger.LogInformation("PostgreSQL 查询参数: memoryId={0} (长度: {1})", memoryId ?? "null", memoryId?.Length ?? 0);

            // 尝试不同的查询格式
            for (int i = 0; i < queryFormats.Count; i++)
            {
                var query = queryFormats[i];
                var parameters = parametersList[i];
                
                // 记录本次查询的参数
                _logger.LogInformation("尝试查询格式 {0}: {1}", i + 1, query.Contains("WHERE id = @memoryId") ? "ID匹配" : "其他");
                
                var result = await _postgreSQLService.ExecuteQueryAsync<dynamic>("memory", query, parameters);
                // A null result is treated as an empty list, so the loop goes on to the next
                // spelling instead of failing.
                var resultList = result?.ToList() ?? new List<dynamic>();
                
                _logger.LogInformation("PostgreSQL 查询结果: memoryId={0}, 结果数量={1}", memoryId ?? "null", resultList.Count);
                
                if (resultList.Count > 0)
                {
                    // firstRow is dynamic, so both the logging call and the mapper call are bound
                    // at run time. The MapDataRowToMemoryItem overload is chosen from the row's
                    // actual runtime type.
                    var firstRow = resultList.First();
                    _logger.LogInformation("PostgreSQL 查询返回的第一行数据: ID={0}, 用户={1}, 内容长度={2}", 
                        firstRow.id ?? "null", 
                        firstRow.user_id ?? "null", 
                        firstRow.content?.ToString()?.Length ?? 0);
                    
                    // Only the first row is mapped. If several rows share the id, the rest are
                    // ignored.
                    var item = MapDataRowToMemoryItem(firstRow);
                    _logger.LogInformation("记忆获取成功: {0}", memoryId ?? "null");
                    return item;
                }
            }
            
            // This line is reached only when every lookup came back empty. A missing memory
            // returns null instead of throwing.
            _logger.LogDebug("记忆不存在: {0} (尝试了 {1} 种格式)", memoryId ?? "null", queryFormats.Count);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆获取失败: {0}", memoryId);
            throw;
        }
    }

    /// <summary>
    /// 更新记忆
    /// </summary>
    public async Task<bool> UpdateAsync(MemoryItem memory, CancellationToken cancellationToken = default)
    {
        // Overwrites every column except id and created_at, so a row's creation time cannot be
        // changed through this method.
        try
        {
            const string query = @"
                UPDATE memories SET
                    user_id = @userId,
                    session_id = @sessionId,
                    type = @type,
                    importance = @importance,
                    content = @content,
                    tags = @tags,
                    metadata = @metadata,
                    last_accessed_at = @lastAccessedAt,
                    access_count = @accessCount,
                    expiration_time = @expirationTime,
                    is_compressed = @isCompressed,
                    compression_ratio = @compressionRatio
                WHERE id = @id";

            // Here the optional fields are passed as DBNull when null. LastAccessedAt is passed
            // as-is, without the UTC conversion that StoreAsync applies.
            var parameters = new Dictionary<string, object?>
            {
                ["id"] = memory.Id,
                ["userId"] = memory.UserId,
                ["sessionId"] = memory.SessionId ?? (object)DBNull.Value,
                ["type"] = (int)memory.Type,
                ["importance"] = (int)memory.Importance,
                ["content"] = memory.Content,
                ["tags"] = memory.GetTagsJson(),
                ["metadata"] = memory.GetMetadataJson(),
                ["lastAccessedAt"] = memory.LastAccessedAt,
                ["accessCount"] = memory.AccessCount,
                ["expirationTime"] = memory.ExpirationTime ?? (object)DBNull.Value,
                ["isCompressed"] = memory.IsCompressed,
                ["compressionRatio"] = memory.CompressionRatio ?? (object)DBNull.Value
            };

            // The affected-row count is the only signal of whether the id existed; a missing row
            // is logged as a warning, not thrown.
            var rowsAffected = await _postgreSQLService.ExecuteNonQueryAsync("memory", query, parameters);
            
            if (rowsAffected > 0)
            {
                _logger.LogInformation("记忆更新成功: {0}", memory.Id);
            }
            else
            {
                _logger.LogWarning("记忆更新失败，记录不存在: {0}", memory.Id);
            }

            // True only when at least one row matched the id. A missing row yields false, not an
            // exception.
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆更新失败: {0}", memory.Id);
            throw;
        }
    }

    /// <summary>
    /// 删除记忆
    /// </summary>
    public async Task<bool> DeleteAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Matches the id exactly. The alternate UUID spellings that GetAsync tries are not
            // tried here.
            const string query = "DELETE FROM memories WHERE id = @id";

            var parameters = new { id = memoryId };

            var rowsAffected = await _postgreSQLService.ExecuteNonQueryAsync("memory", query, parameters);
            
            if (rowsAffected > 0)
            {
                _logger.LogInformation("记忆删除成功: {0}", memoryId);
            }
            else
            {
                _logger.LogWarning("记忆删除失败，记录不存在: {0}", memoryId);
            }

            // Returns false for an unknown id, after the warning above is logged.
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆删除失败: {0}", memoryId);
            throw;
        }
    }

    /// <summary>
    /// 查询记忆
    /// </summary>
    public async Task<MemoryItem[]> QueryAsync(MemoryQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Both builders read the same MemoryQuery conditions, so each placeholder in the SQL
            // has a matching key in the dictionary.
            var sql = BuildQuerySql(query);
            // userId, limit and offset are always in the dictionary and can be indexed directly.
            // Every optional key that is absent becomes a null member of the anonymous object, and
            // the SQL has no placeholder for it.
            var parameters = BuildQueryParameters(query);

            // 转换为匿名对象参数
            var queryParameters = new
            {
                userId = parameters["userId"],
                limit = parameters["limit"],
                offset = parameters["offset"],
                sessionId = parameters.ContainsKey("sessionId") ? parameters["sessionId"] : null,
                types = parameters.ContainsKey("types") ? parameters["types"] : null,
                importanceLevels = parameters.ContainsKey("importanceLevels") ? parameters["importanceLevels"] : null,
                createdAfter = parameters.ContainsKey("createdAfter") ? parameters["createdAfter"] : null,
                createdBefore = parameters.ContainsKey("createdBefore") ? parameters["createdBefore"] : null,
                onlyCompressed = parameters.ContainsKey("onlyCompressed") ? parameters["onlyCompressed"] : null,
                keyword = parameters.ContainsKey("keyword") ? parameters["keyword"] : null,
                turnId = parameters.ContainsKey("turnId") ? parameters["turnId"] : null
            };

            var result = await _postgreSQLService.ExecuteQueryAsync<dynamic>("memory", sql, queryParameters);
            // result holds dynamic rows, so this method group binds to the dynamic-row mapper.
            // That mapper fills columns it cannot read with defaults instead of throwing.
            var items = result.Select(MapDataRowToMemoryItem).ToArray();

            _logger.LogDebug("记忆查询完成，用户: {0}, 结果数量: {1}", query.UserId, items.Length);
            return items;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆查询失败，用户: {0}", query.UserId);
            throw;
        }
    }

    /// <summary>
    /// 批量存储记忆
    /// </summary>
    public async Task<string[]> StoreBatchAsync(MemoryItem[] memories, CancellationToken cancellationToken = default)
    {
        // Null or empty input returns an empty array without touching the database.
        if (memories == null || memories.Length == 0)
        {
            return Array.Empty<string>();
        }

        try
        {
            // Null or empty input already returned above, so memories has at least one item here.
            _logger.LogDebug("开始批量存储记忆，数量: {0}", memories.Length);

            // The SQL is identical to StoreAsync's, but the parameters below are built
            // differently.
            const string query = @"
                INSERT INTO memories (
                    id, user_id, session_id, type, importance, content, tags, metadata,
                    created_at, last_accessed_at, access_count, expiration_time,
                    is_compressed, compression_ratio
                ) VALUES (
                    @id, @userId, @sessionId, @type, @importance, @content, @tags, @metadata,
                    @createdAt, @lastAccessedAt, @accessCount, @expirationTime,
                    @isCompressed, @compressionRatio
                )";

            var storedIds = new List<string>();

            // Rows are inserted one call at a time in array order. An exception ends the loop, so
            // items after a failing one are never attempted, and the exception is rethrown instead
            // of returning partial ids.
            foreach (var memory in memories)
            {
                // Unlike StoreAsync, no id is generated and the timestamps are not converted to
                // UTC. CreatedAt and LastAccessedAt are bound exactly as they are on each item.
                var parameters = new Dictionary<string, object?>
                {
                    ["id"] = memory.Id,
                    ["userId"] = memory.UserId,
                    ["sessionId"] = memory.SessionId ?? (object)DBNull.Value,
                    ["type"] = (int)memory.Type,
                    ["importance"] = (int)memory.Importance,
                    ["content"] = memory.Content,
                    ["tags"] = memory.GetTagsJson(),
                    ["metadata"] = memory.GetMetadataJson(),
                    ["createdAt"] = memory.CreatedAt,
                    ["lastAccessedAt"] = memory.LastAccessedAt,
                    ["accessCount"] = memory.AccessCount,
                    ["expirationTime"] = memory.ExpirationTime ?? (object)DBNull.Value,
                    ["isCompressed"] = memory.IsCompressed,
                    ["compressionRatio"] = memory.CompressionRatio ?? (object)DBNull.Value
                };

                await _postgreSQLService.ExecuteNonQueryAsync("memory", query, parameters);
                // The id is recorded only after its insert call has returned.
                storedIds.Add(memory.Id);
            }

            _logger.LogInformation("批量存储记忆成功，数量: {0}", storedIds.Count);
            return storedIds.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量存储记忆失败，数量: {0}", memories.Length);
            throw;
        }
    }

    /// <summary>
    /// 获取过期记忆
    /// </summary>
    public async Task<MemoryItem[]> GetExpiredMemoriesAsync(string? userId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Expired means created_at plus expiration_time is strictly before NOW(). For example,
            // a row created at 10:00 with a two-hour span counts as expired only after 12:00. Rows
            // with null expiration_time never qualify.
            var query = @"
                SELECT id, user_id, session_id, type, importance, content, tags, metadata,
                       created_at, last_accessed_at, access_count, expiration_time,
                       is_compressed, compression_ratio
                FROM memories 
                WHERE expiration_time IS NOT NULL 
                  AND created_at + expiration_time < NOW()";

            var parameters = new Dictionary<string, object>();

            // A null or empty userId leaves out the user filter, so expired rows of all users are
            // returned.
            if (!string.IsNullOrEmpty(userId))
            {
                query += " AND user_id = @userId";
                parameters["userId"] = userId;
            }

            // The rows come back as dictionaries, so the dictionary overload of
            // MapDataRowToMemoryItem is used here, with its stricter column handling.
            var result = await _postgreSQLService.ExecuteQueryAsync<Dictionary<string, object>>("memory", query, parameters);
            // The strict overload throws KeyNotFoundException when a required column is missing.
            // One bad row therefore fails the whole call.
            var items = result.Select(MapDataRowToMemoryItem).ToArray();

            _logger.LogDebug("获取过期记忆完成，用户: {0}, 数量: {1}", userId ?? "全部", items.Length);
            return items;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取过期记忆失败，用户: {0}", userId ?? "全部");
            throw;
        }
    }

    /// <summary>
    /// 删除过期记忆
    /// </summary>
    public async Task<int> DeleteExpiredMemoriesAsync(string[] memoryIds, CancellationToken cancellationToken = default)
    {
        // Returning early matters because an empty list would produce "IN ()", which is not valid
        // SQL.
        if (memoryIds == null || memoryIds.Length == 0)
        {
            return 0;
        }

        try
        {
            // 使用逐个参数方式构建IN查询，兼容Npgsql
            var parameters = string.Join(",", memoryIds.Select((_, i) => $"@id{i}"));
            // For three ids the text becomes "DELETE FROM memories WHERE id IN (@id0,@id1,@id2)".
            // Each name matches a dictionary key filled below. The ids are not checked for expiry,
            // so any listed id is deleted.
            var query = $"DELETE FROM memories WHERE id IN ({parameters})";

            var parametersDict = new Dictionary<string, object>();
            for (int i = 0; i < memoryIds.Length; i++)
            {
                // Keys are stored without the @ prefix, which the placeholders carry in the SQL.
                parametersDict[$"id{i}"] = memoryIds[i];
            }

            // The count is the number of rows actually removed. It can be lower than
            // memoryIds.Length when ids are unknown or repeated.
            var deletedCount = await _postgreSQLService.ExecuteNonQueryAsync("memory", query, parametersDict);
            
            _logger.LogInformation("删除过期记忆成功，数量: {0}", deletedCount);
            return deletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除过期记忆失败，数量: {0}", memoryIds.Length);
            throw;
        }
    }

    /// <summary>
    /// 获取记忆统计信息
    /// </summary>
    public async Task<MemoryStatistics> GetStatisticsAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Computes all five totals for one user in a single pass. The expired count uses the
            // same strict rule as GetExpiredMemoriesAsync, and LENGTH counts characters of
            // content, not bytes.
            const string query = @"
                SELECT 
                    COUNT(*) as total_memories,
                    COUNT(CASE WHEN is_compressed = true THEN 1 END) as compressed_memories,
                    COUNT(CASE WHEN expiration_time IS NOT NULL AND created_at + expiration_time < NOW() THEN 1 END) as expired_memories,
                    AVG(access_count) as avg_access_count,
                    SUM(LENGTH(content)) as total_storage_size
                FROM memories 
                WHERE user_id = @userId";

            var parameters = new { userId };

            var result = await _postgreSQLService.ExecuteQueryAsync<Dictionary<string, object>>("memory", query, parameters);
            // A null result or an empty row list both give a null statsRow.
            var statsRow = result?.FirstOrDefault();

            // An aggregate query without GROUP BY always returns one row, so this branch only runs
            // if the service returns no rows.
            if (statsRow == null)
            {
                return new MemoryStatistics { UserId = userId };
            }

            // The COUNT columns are never null. AVG and SUM are null in SQL when the user has no
            // rows.
            var statistics = new MemoryStatistics
            {
                UserId = userId,
                TotalMemories = Convert.ToInt32(statsRow["total_memories"]),
                CompressedMemories = Convert.ToInt32(statsRow["compressed_memories"]),
                ExpiredMemories = Convert.ToInt32(statsRow["expired_memories"]),
                AverageAccessCount = Convert.ToDouble(statsRow["avg_access_count"] ?? 0),
                TotalStorageSize = Convert.ToInt64(statsRow["total_storage_size"] ?? 0)
            };

            // 获取按类型统计
            const string typeQuery = @"
                SELECT type, COUNT(*) as count
                FROM memories 
                WHERE user_id = @userId
                GROUP BY type";

            // Reuses the same anonymous parameters object, since this query also needs only
            // userId.
            var typeResults = await _postgreSQLService.ExecuteQueryAsync<Dictionary<string, object>>("memory", typeQuery, parameters);
            foreach (var typeRow in typeResults)
            {
                // The stored integer is cast back to the enum without any range check, so an
                // unknown number becomes an undefined enum value instead of an error.
                var type = (MemoryType)Convert.ToInt32(typeRow["type"]);
                var count = Convert.ToInt32(typeRow["count"]);
                // GROUP BY returns each stored type once, so each key is assigned once. Types with
                // no rows are left out of the dictionary instead of being set to zero.
                statistics.MemoriesByType[type] = count;
            }

            // 获取按重要性统计
            const string importanceQuery = @"
                SELECT importance, COUNT(*) as count
                FROM memories 
                WHERE user_id = @userId
                GROUP BY importance";

            // Builds the importance breakdown the same way as the type breakdown, with one entry
            // per stored integer.
            var importanceResults = await _postgreSQLService.ExecuteQueryAsync<Dictionary<string, object>>("memory", importanceQuery, parameters);
            foreach (var importanceRow in importanceResults)
            {
                // Casts back to the enum without a range check, just as the type loop does.
                var importance = (MemoryImportance)Convert.ToInt32(importanceRow["importance"]);
                var count = Convert.ToInt32(importanceRow["count"]);
                statistics.MemoriesByImportance[importance] = count;
            }

            _logger.LogDebug("获取记忆统计信息完成，用户: {0}", userId);
            return statistics;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取记忆统计信息失败，用户: {0}", userId);
            throw;
        }
    }

    /// <summary>
    /// 更新访问信息
    /// </summary>
    public async Task<bool> UpdateAccessInfoAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The increment happens inside the statement instead of starting from a value read
            // earlier. The timestamp comes from the database clock through NOW(), not from the
            // application.
            const string query = @"
                UPDATE memories SET
                    last_accessed_at = NOW(),
                    access_count = access_count + 1
                WHERE id = @id";

            var parameters = new { id = memoryId };

            var rowsAffected = await _postgreSQLService.ExecuteNonQueryAsync("memory", query, parameters);
            
            if (rowsAffected > 0)
            {
                _logger.LogDebug("更新访问信息成功: {0}", memoryId);
            }

            // A missing row gives false. Unlike UpdateAsync, no warning is logged for it.
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "更新访问信息失败: {0}", memoryId);
            throw;
        }
    }

    /// <summary>
    /// 批量获取记忆
    /// </summary>
    public async Task<MemoryItem[]> GetBatchAsync(string[] memoryIds, CancellationToken cancellationToken = default)
    {
        try
        {
            // Null or empty input returns an empty array without a database call.
            if (memoryIds == null || memoryIds.Length == 0)
            {
                return Array.Empty<MemoryItem>();
            }

            // 过滤空值
            var validIds = memoryIds.Where(id => !string.IsNullOrEmpty(id)).ToArray();
            
            // Only null and empty strings were removed above, so whitespace-only ids still reach
            // the query. If filtering leaves nothing, the database is not called.
            if (validIds.Length == 0)
            {
                return Array.Empty<MemoryItem>();
            }

            // 使用ANY子句进行批量查询 - PostgreSQL性能更好
            const string query = @"
                SELECT id, user_id, session_id, type, importance, content, tags, metadata,
                       created_at, last_accessed_at, access_count, expiration_time,
                       is_compressed, compression_ratio
                FROM memories 
                WHERE id = ANY(@ids)";

            // The id array is bound as a single array parameter for ANY, rather than one parameter
            // per id.
            var parameters = new { ids = validIds };
            // A repeated id still matches its row only once, and unknown ids are simply absent.
            // The query has no ORDER BY, so the result order is not tied to the order of
            // memoryIds.
            var result = await _postgreSQLService.ExecuteQueryAsync<dynamic>("memory", query, parameters);
            // Rows are dynamic, so the lenient overload maps them, as in QueryAsync.
            var items = result.Select(MapDataRowToMemoryItem).ToArray();

            _logger.LogDebug("批量获取记忆完成: 请求 {0} 个，返回 {1} 个", validIds.Length, items.Length);
            return items;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量获取记忆失败");
            throw;
        }
    }

    #region Private Methods

    /// <summary>
    /// 构建查询 SQL
    /// </summary>
    private string BuildQuerySql(MemoryQuery query)
    {
        // Every query is limited to one user. Each optional clause is appended with AND only when
        // its MemoryQuery value is present, using the same tests as BuildQueryParameters.
        var sql = @"
            SELECT id, user_id, session_id, type, importance, content, tags, metadata,
                   created_at, last_accessed_at, access_count, expiration_time,
                   is_compressed, compression_ratio
            FROM memories 
            WHERE user_id = @userId";

        // 添加可选条件
        if (!string.IsNullOrEmpty(query.SessionId))
        {
            sql += " AND session_id = @sessionId";
        }

        if (query.Types != null && query.Types.Length > 0)
        {
            // The types are bound as an int array, compared against the integer column that
            // StoreAsync writes.
            sql += " AND type = ANY(@types)";
        }

        if (query.ImportanceLevels != null && query.ImportanceLevels.Length > 0)
        {
            sql += " AND importance = ANY(@importanceLevels)";
        }

        if (!string.IsNullOrEmpty(query.Keyword))
        {
            // ILIKE makes the keyword match case-insensitive. The % wildcards are added in
            // BuildQueryParameters, and any % or _ inside the keyword still acts as a wildcard.
            sql += " AND content ILIKE @keyword";
        }

        // 支持按会话回合过滤（metadata 字段中包含 turn_id）
        if (!string.IsNullOrEmpty(query.TurnId))
        {
            // 兼容 PostgreSQL 的 JSON/JSONB 比较：我们存储 metadata 为 JSON 序列化字符串，使用 ->> 操作符检查
            sql += " AND (metadata IS NOT NULL AND metadata::jsonb ->> 'turn_id' = @turnId)";
        }

        if (query.CreatedAfter.HasValue)
        {
            // Both date bounds are inclusive, because they use >= and <=.
            sql += " AND created_at >= @createdAfter";
        }

        if (query.CreatedBefore.HasValue)
        {
            sql += " AND created_at <= @createdBefore";
        }

        // When IncludeExpired is false, expired rows are hidden. When it is true, no expiry clause
        // is added.
        if (!query.IncludeExpired)
        {
            // Rows whose expiry moment equals NOW() still count as live here, which matches the
            // strict < used by the expired-row queries.
            sql += " AND (expiration_time IS NULL OR created_at + expiration_time >= NOW())";
        }

        if (query.OnlyCompressed.HasValue)
        {
            // true keeps only compressed rows and false keeps only uncompressed rows. Leaving the
            // value unset applies no filter.
            sql += " AND is_compressed = @onlyCompressed";
        }

        // 添加排序
        var sortField = query.SortField switch
        {
            MemorySortField.CreatedAt => "created_at",
            MemorySortField.LastAccessedAt => "last_accessed_at",
            MemorySortField.AccessCount => "access_count",
            MemorySortField.Importance => "importance",
            MemorySortField.Type => "type",
            _ => "created_at"
        };

        // Any direction other than Ascending sorts descending.
        var sortDirection = query.SortDirection == SortDirection.Ascending ? "ASC" : "DESC";
        // The sort column and direction come only from the fixed strings in the switch, never from
        // caller text, so they can be put into the SQL directly. For example, AccessCount with
        // Ascending gives "ORDER BY access_count ASC", and an unknown SortField falls back to
        // created_at.
        sql += $" ORDER BY {sortField} {sortDirection}";

        // 添加分页
        sql += " LIMIT @limit OFFSET @offset";

        // With only SessionId set, IncludeExpired false and a CreatedAt descending sort, the text
        // ends "...AND session_id = @sessionId AND (expiration_time IS NULL OR ...) ORDER BY
        // created_at DESC LIMIT @limit OFFSET @offset".
        return sql;
    }

    /// <summary>
    /// 构建查询参数
    /// </summary>
    private Dictionary<string, object?> BuildQueryParameters(MemoryQuery query)
    {
        // These three keys are always added because the SQL always uses them. MaxResults and Skip
        // go straight into LIMIT and OFFSET, so MaxResults 20 with Skip 40 returns the third page
        // of 20.
        var parameters = new Dictionary<string, object?>
        {
            ["userId"] = query.UserId,
            ["limit"] = query.MaxResults,
            ["offset"] = query.Skip
        };

        if (!string.IsNullOrEmpty(query.SessionId))
        {
            parameters["sessionId"] = query.SessionId;
        }

        if (query.Types != null && query.Types.Length > 0)
        {
            // Enum values are converted to int arrays so they can be compared with the integer
            // columns through ANY.
            parameters["types"] = query.Types.Select(t => (int)t).ToArray();
        }

        if (query.ImportanceLevels != null && query.ImportanceLevels.Length > 0)
        {
            parameters["importanceLevels"] = query.ImportanceLevels.Select(i => (int)i).ToArray();
        }

        if (!string.IsNullOrEmpty(query.Keyword))
        {
            // Wraps the keyword for a substring match. For example "cat" becomes "%cat%".
            parameters["keyword"] = $"%{query.Keyword}%";
        }

        if (!string.IsNullOrEmpty(query.TurnId))
        {
            parameters["turnId"] = query.TurnId;
        }

        if (query.CreatedAfter.HasValue)
        {
            // The date filters are passed as given, without the UTC conversion that StoreAsync
            // applies to stored timestamps.
            parameters["createdAfter"] = query.CreatedAfter.Value;
        }

        if (query.CreatedBefore.HasValue)
        {
            parameters["createdBefore"] = query.CreatedBefore.Value;
        }

        if (query.OnlyCompressed.HasValue)
        {
            parameters["onlyCompressed"] = query.OnlyCompressed.Value;
        }

        // Only the keys for conditions present in the query are included besides the three fixed
        // ones.
        return parameters;
    }

    /// <summary>
    /// 将数据行映射为 MemoryItem
    /// 改进的MemoryItem映射方法，改进 null 或列名不匹配的问题
    /// </summary>
    private MemoryItem MapDataRowToMemoryItem(dynamic row)
    {
        // Any column that GetDynamicValue cannot read comes back null and falls back to a default:
        // an empty string, enum value 0, DateTime.MinValue, zero, false or a ratio of 0f.
        // Conversion errors are logged and rethrown.
        try
        {
            // CompressionRatio always ends up with a value here, because a null ratio becomes 0f
            // instead of staying null.
            var memory = new MemoryItem
            {
                Id = GetDynamicValue(row, "id")?.ToString() ?? "",
                UserId = GetDynamicValue(row, "user_id")?.ToString() ?? "",
                SessionId = GetDynamicValue(row, "session_id")?.ToString(),
                Type = (MemoryType)Convert.ToInt32(GetDynamicValue(row, "type") ?? 0),
                Importance = (MemoryImportance)Convert.ToInt32(GetDynamicValue(row, "importance") ?? 0),
                Content = GetDynamicValue(row, "content")?.ToString() ?? "",
                Tags = ParseTags(GetDynamicValue(row, "tags")?.ToString()),
                Metadata = ParseMetadata(GetDynamicValue(row, "metadata")?.ToString()),
                CreatedAt = Convert.ToDateTime(GetDynamicValue(row, "created_at") ?? DateTime.MinValue),
                LastAccessedAt = Convert.ToDateTime(GetDynamicValue(row, "last_accessed_at") ?? DateTime.MinValue),
                AccessCount = Convert.ToInt32(GetDynamicValue(row, "access_count") ?? 0),
                ExpirationTime = GetExpirationTime(row),
                IsCompressed = Convert.ToBoolean(GetDynamicValue(row, "is_compressed") ?? false),
                CompressionRatio = Convert.ToSingle(GetDynamicValue(row, "compression_ratio") ?? 0f)
            };
            
            _logger.LogDebug("成功映射MemoryItem: ID={0}, 用户={1}, 内容长度={2}", 
                memory.Id, memory.UserId, memory.Content?.Length ?? 0);
                
            // The returned item is fully built, with tags and metadata already parsed from their
            // JSON text.
            return memory;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "映射MemoryItem时发生异常");
            throw;
        }
    }

    /// <summary>
    /// 解析标签 JSON
    /// </summary>
    private string[] ParseTags(string? tagsJson)
    {
        // Null or empty text, invalid JSON and a JSON null all yield an empty array, so a bad tags
        // value never fails the row. For example, ["a","b"] gives two tags.
        if (string.IsNullOrEmpty(tagsJson)) return Array.Empty<string>();
        
        try
        {
            return JsonSerializer.Deserialize<string[]>(tagsJson) ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// 解析元数据 JSON
    /// </summary>
    private Dictionary<string, object> ParseMetadata(string? metadataJson)
    {
        // Falls back to an empty dictionary on the same cases as ParseTags. Because the value type
        // is object, System.Text.Json returns each value as a JsonElement.
        if (string.IsNullOrEmpty(metadataJson)) return new Dictionary<string, object>();
        
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object>>(metadataJson) 
                ?? new Dictionary<string, object>();
        }
        catch
        {
            return new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// 安全获取过期时间
    /// </summary>
    private TimeSpan? GetExpirationTime(dynamic row)
    {
        // Accepts a TimeSpan as is, then reads a long, an int or a numeric string as a tick count.
        // For example, 36000000000 ticks is one hour. Text such as "01:00:00" fails long.TryParse
        // and yields null.
        try
        {
            var expirationValue = GetDynamicValue(row, "expiration_time");
            
            if (expirationValue == null)
                return null;
                
            // 如果已经是TimeSpan，直接返回
            if (expirationValue is TimeSpan ts)
                return ts;
                
            // 如果是long类型（从数据库转换），转换为TimeSpan
            if (expirationValue is long ticks)
                return TimeSpan.FromTicks(ticks);
                
            // 如果是int类型，也可能需要转换
            if (expirationValue is int intTicks)
                return TimeSpan.FromTicks(intTicks);
                
            // 尝试解析字符串
            if (long.TryParse(expirationValue.ToString(), out long parsedTicks))
                return TimeSpan.FromTicks(parsedTicks);
                
            // Any other value type gives null, as a missing or null column does.
            return null;
        }
        catch (Exception ex)
        {
            // Errors are logged as warnings and turned into null, so a bad expiry never stops the
            // row from being mapped.
            _logger.LogWarning("获取ExpirationTime失败: {0}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 安全获取动态对象的属性值
    /// </summary>
    private object? GetDynamicValue(dynamic row, string key)
    {
        // Tries three lookups in order: a cast to IDictionary<string, object>, a public property
        // found by reflection, then the non-generic IDictionary. The first that finds the key
        // wins. Every failure ends as null, so callers cannot tell a missing column from an
        // unreadable one.
        try
        {
            if (row == null) 
                return null;
                
            // 尝试通过字典访问方法
            try
            {
                // Dapper's dynamic rows can be cast to IDictionary<string, object>, which is why
                // this path is tried first. The inner catch lets other row shapes go on to the
                // reflection path.
                var rowDict = (IDictionary<string, object>)row;
                // If the dictionary lacks the key, the method falls through to reflection instead
                // of returning null straight away.
                if (rowDict.ContainsKey(key))
                {
                    return rowDict[key];
                }
            }
            catch
            {
                // 忽略字典访问错误
            }
            
            // 尝试通过反射访问属性
            var rowType = row.GetType();
            // GetProperty matches a public property by exact, case-sensitive name, so a column
            // such as user_id is found only by a property with that exact name.
            var property = rowType.GetProperty(key);
            if (property != null)
            {
                return property.GetValue(row);
            }
            
            // 尝试通过索引访问
            var rowAsObject = row as System.Collections.IDictionary;
            // This last fallback returns whatever the indexer gives, which can be null for an
            // absent key.
            if (rowAsObject != null)
            {
                return rowAsObject[key];
            }
            
            // Reached when no lookup path applied. The warning names the column, and null is
            // returned.
            _logger.LogWarning("无法获取列值: {0}", key);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("获取dynamic值失败: {0}, 错误: {1}", key, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 将字典行映射为 MemoryItem（用于Dapper动态类型查询）
    /// </summary>
    private MemoryItem MapDataRowToMemoryItem(Dictionary<string, object> row)
    {
        // 调试信息：记录所有可用的列名
        _logger.LogDebug("PostgreSQL 查询返回的列名: {0}", string.Join(", ", row.Keys));
        
        // 创建大小写不敏感的字典来确保列名匹配
        var caseInsensitiveRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Keys that differ only in case keep the first value seen, because later duplicates are
        // skipped.
        foreach (var kvp in row)
        {
            if (!caseInsensitiveRow.ContainsKey(kvp.Key))
            {
                caseInsensitiveRow[kvp.Key] = kvp.Value;
            }
        }
        
        // 安全获取字符串值的帮助方法
        object? GetValue(string key)
        {
            // The lookup ignores case. Only the id column has fallbacks; every other missing
            // column ends in the exception below.
            if (caseInsensitiveRow.TryGetValue(key, out var value))
                return value;
            
            // 对于id字段，尝试多种可能的变体
            if (string.Equals(key, "id", StringComparison.OrdinalIgnoreCase))
            {
                // 尝试直接查找 memory_id
                if (caseInsensitiveRow.TryGetValue("memory_id", out var memoryIdValue))
                    return memoryIdValue;
                    
                // 尝试查找值为UUID格式的任何字段
                var idLikeEntry = row.FirstOrDefault(kv => Guid.TryParse(kv.Value?.ToString(), out _));
                
                // The id fallback first tries memory_id, then the first entry of the original row
                // whose value parses as a Guid. Guid.TryParse accepts both the dashed form and the
                // 32-digit form, and the matching entry can be any column whose value is a GUID.
                if (!string.IsNullOrEmpty(idLikeEntry.Key))
                {
                    return idLikeEntry.Value;
                }
            }
            
            _logger.LogWarning("列名 '{0}' 未找到，可用列名: {1}", key, string.Join(", ", caseInsensitiveRow.Keys));
            
            // 记录整个row的内容用于调试
            _logger.LogWarning("原始行数据: {0}", string.Join(", ", row.Select(kv => $"{kv.Key}={kv.Value}")));
            
            // Optional columns must still be present as keys even when their value is null, or
            // this exception ends the mapping. The message lists the columns that were found.
            throw new KeyNotFoundException($"Column '{key}' not found in row. Available columns: {string.Join(", ", caseInsensitiveRow.Keys)}");
        }
        
        // Required columns are converted directly, with no defaults. DBNull.ToString() gives an
        // empty string, so a DBNull session_id becomes "" here, and the check below leaves it as
        // "".
        var item = new MemoryItem
        {
            Id = GetValue("id").ToString()!,
            UserId = GetValue("user_id").ToString()!,
            SessionId = GetValue("session_id")?.ToString(),
            Type = (MemoryType)Convert.ToInt32(GetValue("type")),
            Importance = (MemoryImportance)Convert.ToInt32(GetValue("importance")),
            Content = GetValue("content").ToString()!,
            CreatedAt = Convert.ToDateTime(GetValue("created_at")),
            LastAccessedAt = Convert.ToDateTime(GetValue("last_accessed_at")),
            AccessCount = Convert.ToInt32(GetValue("access_count")),
            IsCompressed = Convert.ToBoolean(GetValue("is_compressed"))
        };
        
        // 设置可选属性
        if (!Equals(GetValue("session_id"), DBNull.Value))
            item.SessionId = GetValue("session_id").ToString();
            
        // This is a direct cast, so the column must arrive as a TimeSpan; any other type throws
        // InvalidCastException here.
        if (!Equals(GetValue("expiration_time"), DBNull.Value))
            item.ExpirationTime = (TimeSpan)GetValue("expiration_time");
            
        // CompressionRatio is left at its default when the column holds DBNull.
        if (!Equals(GetValue("compression_ratio"), DBNull.Value))
            item.CompressionRatio = Convert.ToSingle(GetValue("compression_ratio"));
            
        // 解析JSON字段
        if (!Equals(GetValue("tags"), DBNull.Value))
            item.SetTagsFromJson(GetValue("tags").ToString());
            
        // Tags and metadata are handed to MemoryItem's own JSON setters instead of the ParseTags
        // and ParseMetadata helpers that the dynamic overload uses.
        if (!Equals(GetValue("metadata"), DBNull.Value))
            item.SetMetadataFromJson(GetValue("metadata").ToString());
            
        // Each column may have been looked up several times through GetValue, but every lookup
        // reads the same copied dictionary.
        return item;
    }

    #endregion
}
