/*
 * Records background tasks as rows in the conversations table and reads back the ones that still
 * need resuming. SaveTaskTraceAsync upserts a row keyed by the task id and puts the task type,
 * tool chain, status and a background flag in its metadata. LoadPendingTasksAsync queries rows
 * that carry that flag with a pending or interrupted status and rebuilds BackgroundTask objects
 * from their metadata. Both methods log failures and swallow them, so callers never see an
 * exception from either one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.BackgroundAgent;

/// <summary>
/// 任务持久化器 - 保存任务轨迹到 PostgreSQL
/// </summary>
public class TaskPersistence
{
    private readonly IWslContainerdLogger _logger;
    private readonly IPostgreSQLService _pgService;

    public TaskPersistence(
        IWslContainerdLogger logger,
        IPostgreSQLService pgService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pgService = pgService ?? throw new ArgumentNullException(nameof(pgService));
    }

    /// <summary>
    /// 保存任务轨迹
    /// </summary>
    public async Task SaveTaskTraceAsync(
        Guid taskId,
        string taskType,
        string userId,
        string toolChain,
        string status,
        Dictionary<string, object>? metadata = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The fixed keys are written first, so the background flag and the status that
            // LoadPendingTasksAsync filters on are present on every saved row.
            var traceMetadata = new Dictionary<string, object>
            {
                ["task_id"] = taskId.ToString(),
                ["task_type"] = taskType,
                ["tool_chain"] = toolChain,
                ["status"] = status,
                ["is_background"] = true
            };

            if (metadata != null)
            {
                foreach (var kvp in metadata)
                {
                    // Caller metadata overwrites fixed keys on a collision. For example, passing
                    // "status" = "done" replaces the status argument, which means the loader no
                    // longer picks the row up.
                    traceMetadata[kvp.Key] = kvp.Value;
                }
            }

            // 使用 conversations 表存储任务轨迹
            await _pgService.UpsertConversationAsync(
                id: taskId,  // 使用 taskId 作为 conversationId
                userId: userId,
                title: $"[后台任务] {taskType}",
                metadata: traceMetadata
            );

            _logger.LogDebug("任务轨迹已持久化: {0}", taskId);
        }
        catch (Exception ex)
        {
            // A failed save is only logged, so the caller continues as if the trace had been
            // stored.
            _logger.LogError(ex, "持久化任务轨迹失败");
        }
    }

    /// <summary>
    /// 加载待恢复的任务
    /// </summary>
    public async Task<BackgroundTask[]> LoadPendingTasksAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // 查找状态为 pending 或 interrupted 的任务
            var sql = @"
                SELECT id, user_id, metadata
                FROM conversations
                WHERE metadata->>'is_background' = 'true'
                  AND metadata->>'status' IN ('pending', 'interrupted')
                ORDER BY created_at DESC
                LIMIT 100";

            // The query runs against the "sydario" database and returns at most the 100 newest
            // matching rows, newest first.
            var results = await _pgService.ExecuteQueryAsync<dynamic>("sydario", sql);
            
            var tasks = new List<BackgroundTask>();
            foreach (var row in results)
            {
                // The metadata column is cast to string and parsed as JSON, so each value arrives
                // as a JsonElement, and ToString gives the text of a string value. Rows whose JSON
                // deserializes to null are skipped.
                var metadata = JsonSerializer.Deserialize<Dictionary<string, object>>((string)row.metadata);
                if (metadata != null)
                {
                    tasks.Add(new BackgroundTask
                    {
                        TaskId = (Guid)row.id,
                        UserId = (string)row.user_id,
                        TaskType = metadata.GetValueOrDefault("task_type")?.ToString() ?? "unknown",
                        ToolChain = metadata.GetValueOrDefault("tool_chain")?.ToString() ?? "",
                        Status = metadata.GetValueOrDefault("status")?.ToString() ?? "pending"
                    });
                }
            }

            _logger.LogInformation("加载待恢复任务: {0} 个", tasks.Count);

            return tasks.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载待恢复任务失败");
            // Any failure, including a bad cast or parse on a single row, discards the rows
            // already read and yields an empty array.
            return Array.Empty<BackgroundTask>();
        }
    }
}

/// <summary>
/// 任务轨迹记录
/// </summary>
public class BackgroundTask
{
    /// <summary>
    /// Holds one task rebuilt from a conversations row. When a metadata field is missing, the
    /// loader fills in "unknown", an empty string or "pending" for the task type, tool chain and
    /// status.
    /// </summary>
    public Guid TaskId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string TaskType { get; set; } = string.Empty;
    public string ToolChain { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
