/*
 * Turns database rows of routing feedback into RoutingFeedbackData objects and writes routing
 * inference results to the routing_inference_logs table in the sydario database.
 * SaveRoutingInferenceLogAsync calls EnsureRoutingInferenceLogsTableAsync before each insert. That
 * method creates the table and its indexes, and the _routingInferenceLogsEnsured flag lets it skip
 * the work after the first attempt. JSON columns go through DeserializeJson, which returns default
 * for bad input instead of throwing. Insert failures are logged as warnings and never reach the
 * caller.
 */
using System.Text.Json;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

public partial class TrainingPersistenceService
{
    /// <summary>
    /// Reads columns by their snake_case names from the dynamic row. RoutingOutputJson stays null
    /// when routing_output is null. Metadata falls back to an empty dictionary when the column is
    /// null, blank or not valid JSON, so it is never null.
    /// </summary>
    private RoutingFeedbackData MapToRoutingFeedbackData(dynamic row)
    {
        return new RoutingFeedbackData
        {
            Id = row.id.ToString(),
            UserId = row.user_id,
            UserInput = row.user_input,
            SystemResponse = row.system_response,
            RoutingOutputJson = row.routing_output?.ToString(),
            IsCorrect = row.is_correct,
            FeedbackTimestamp = row.feedback_timestamp,
            FeedbackReason = row.feedback_reason,
            SessionId = row.session_id,
            TurnId = row.turn_id,
            Metadata = DeserializeJson<Dictionary<string, object>>(row.metadata) ?? new Dictionary<string, object>()
        };
    }

    /// <summary>
    /// Returns default, which is null for reference types, for null input, blank text or any parse
    /// failure, so callers need only a null check.
    /// </summary>
    private T? DeserializeJson<T>(object? jsonValue)
    {
        if (jsonValue == null)
            return default;

        try
        {
            // Uses the value's ToString text, so any column value whose text is JSON can be
            // parsed.
            var jsonString = jsonValue.ToString();
            if (string.IsNullOrWhiteSpace(jsonString))
                return default;

            return JsonSerializer.Deserialize<T>(jsonString);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged.
            _logger.LogWarning("JSON反序列化失败: {Error}", ex.Message);
            return default;
        }
    }

    public async Task SaveRoutingInferenceLogAsync(
        string userId,
        string sessionId,
        Guid? turnId,
        string userInput,
        string predictedNextAction,
        float? confidence,
        string inferenceSource,
        string? modelId = null,
        string? modelName = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs before every insert. Once the flag is set it returns at once.
            await EnsureRoutingInferenceLogsTableAsync();

            // Example: an 800-character input is stored as its first 500 characters, and a
            // 120-character input is stored whole.
            var snippet = userInput.Length > 500 ? userInput[..500] : userInput;
            await _postgreSQLService.ExecuteNonQueryAsync(
                "sydario",
                @"
                INSERT INTO routing_inference_logs (
                    id, user_id, session_id, turn_id, user_input,
                    predicted_next_action, confidence, inference_source,
                    model_id, model_name, recorded_at
                )
                VALUES (
                    @Id, @UserId, @SessionId, @TurnId, @UserInput,
                    @PredictedNextAction, @Confidence, @InferenceSource,
                    @ModelId, @ModelName, @RecordedAt
                );",
                new
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    SessionId = sessionId,
                    TurnId = turnId,
                    UserInput = snippet,
                    PredictedNextAction = predictedNextAction,
                    Confidence = confidence,
                    InferenceSource = inferenceSource,
                    ModelId = modelId,
                    ModelName = modelName,
                    RecordedAt = DateTime.UtcNow
                });
        }
        catch (Exception ex)
        {
            // Errors, including one rethrown from table setup, end here, so a failed log write
            // never interrupts the caller.
            _logger.LogWarning(
                "保存路由推理日志失败: 用户={UserId}, 错误={Error}",
                userId,
                ex.Message);
        }
    }

    private async Task EnsureRoutingInferenceLogsTableAsync()
    {
        // Atomically changes the flag from 0 to 1. Only the caller that found 0 goes on to run the
        // DDL, and every other caller returns at once.
        if (Interlocked.CompareExchange(ref _routingInferenceLogsEnsured, 1, 0) != 0)
            return;

        try
        {
            // IF NOT EXISTS makes the statements harmless when the objects already exist, for
            // example on a retry after a reset. The turn index is partial and covers only rows
            // that have a turn_id.
            await _postgreSQLService.ExecuteNonQueryAsync(
                "sydario",
                @"
                CREATE TABLE IF NOT EXISTS routing_inference_logs (
                    id UUID PRIMARY KEY,
                    user_id TEXT NOT NULL,
                    session_id TEXT,
                    turn_id UUID,
                    user_input TEXT NOT NULL,
                    predicted_next_action TEXT NOT NULL,
                    confidence REAL,
                    inference_source TEXT NOT NULL,
                    model_id TEXT,
                    model_name TEXT,
                    recorded_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
                );
                CREATE INDEX IF NOT EXISTS idx_routing_inference_user_time
                    ON routing_inference_logs(user_id, recorded_at DESC);
                CREATE INDEX IF NOT EXISTS idx_routing_inference_turn
                    ON routing_inference_logs(user_id, turn_id) WHERE turn_id IS NOT NULL;",
                new { });
            _logger.LogInformation("已确保 routing_inference_logs 表存在");
        }
        catch (Exception ex)
        {
            // Resetting the flag to 0 lets the next call retry setup. The rethrow makes
            // SaveRoutingInferenceLogAsync skip its insert.
            Interlocked.Exchange(ref _routingInferenceLogsEnsured, 0);
            _logger.LogWarning("确保 routing_inference_logs 表失败: {Error}", ex.Message);
            throw;
        }
    }
}
