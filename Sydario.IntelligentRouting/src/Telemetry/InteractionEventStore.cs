/*
 * Turns interaction events into database insert rows and writes them in the background without
 * blocking the caller. Tool-completion events are mapped onto the general record with a fixed
 * category and action and an anonymous payload. When no PostgreSQL service is supplied, every
 * event is dropped without error.
 */
using System.Text.Json;
using WslContainerd.Logging.Abstractions;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;

namespace Sydario.IntelligentRouting.Telemetry;

public sealed class InteractionEventRecord
{
    public string UserId { get; init; } = string.Empty;
    public string? SessionId { get; init; }
    public string? ConversationId { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Action { get; init; } = string.Empty;
    public object? Payload { get; init; }
    public string PrivacyLevel { get; init; } = "normal";
    /// <summary>
    /// Defaults to the moment the record object is created, not the moment the row is written.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}

public sealed class ToolCompletedEvent
{
    public string UserId { get; init; } = string.Empty;
    public string? SessionId { get; init; }
    public string ToolName { get; init; } = string.Empty;
    public bool Success { get; init; }
    public int DurationMs { get; init; }
    public string? RunId { get; init; }
}

public sealed class InteractionEventStore : IInteractionEventStore
{
    /// <summary>
    /// May be null, which turns Record into a no-op.
    /// </summary>
    private readonly IPostgreSQLService? _pg;
    private readonly IWslContainerdLogger _logger;

    public InteractionEventStore(IPostgreSQLService? pg, IWslContainerdLogger logger)
    {
        _pg = pg;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Record(InteractionEventRecord record)
    {
        if (_pg == null || record == null)
            return;

        // The row, including the JSON payload, is built on the caller's thread, so a serialization
        // exception reaches the caller and not the warning log.
        var insert = new InteractionEventInsert
        {
            UserId = record.UserId,
            SessionId = record.SessionId,
            ConversationId = record.ConversationId,
            Category = record.Category,
            Action = record.Action,
            PayloadJson = record.Payload == null
                ? null
                : JsonSerializer.Serialize(record.Payload),
            PrivacyLevel = record.PrivacyLevel,
            TimestampUtc = record.TimestampUtc
        };

        // The task is not awaited. Record returns before the insert finishes, and insert failures
        // are only logged, with the category and action for context.
        _ = Task.Run(async () =>
        {
            try
            {
                await _pg.InsertInteractionEventAsync(insert);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    "interaction_events 写入失败 ({Category}/{Action}): {Error}",
                    record.Category, record.Action, ex.Message);
            }
        });
    }

    public void RecordToolCompleted(ToolCompletedEvent evt)
    {
        if (evt == null)
            return;

        // The payload serializes with the anonymous property names as written, e.g.
        // {"tool":"x","success":true,"durationMs":12,"runId":null}. ConversationId is left null.
        Record(new InteractionEventRecord
        {
            UserId = evt.UserId,
            SessionId = evt.SessionId,
            Category = "tool",
            Action = "tool.completed",
            Payload = new
            {
                tool = evt.ToolName,
                success = evt.Success,
                durationMs = evt.DurationMs,
                runId = evt.RunId
            }
        });
    }
}
