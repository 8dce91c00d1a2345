/*
 * Stores and reads training tasks, user-trained models and routing feedback in PostgreSQL through
 * the injected IPostgreSQLService. Each call passes an anonymous object whose property names match
 * the @ parameters in its SQL. Enums and nested objects become text through ToString or JSON
 * before sending, and the SQL casts the JSON text to JSONB. Writes use upserts or
 * update-then-insert, so the same record can be saved again as it changes. Save methods log and
 * rethrow on failure, while reads, deactivation and deletion log and return null, an empty array
 * or false.
 */
using Sydario.ModelTraining.API;
using Sydario.PostgreSQL;
using System.Text.Json;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 训练模型持久化服务
/// </summary>
public partial class TrainingPersistenceService
{
    /// <summary>
    /// Every query and command in this class goes through this service, each time with the same
    /// first argument, "sydario".
    /// </summary>
    private readonly IPostgreSQLService _postgreSQLService;
    private readonly IWslContainerdLogger _logger;
    private int _routingInferenceLogsEnsured;

    public TrainingPersistenceService(
        IPostgreSQLService postgreSQLService,
        IWslContainerdLogger logger)
    {
        _postgreSQLService = postgreSQLService ?? throw new ArgumentNullException(nameof(postgreSQLService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
    /// <summary>
    /// 保存训练任务到数据库
    /// </summary>
    public async Task SaveTrainingTaskAsync(TrainingTask task, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("保存训练任务到数据库: 任务ID={TaskId}", task.Id);

            // The property names bind to the @ parameters below. Guid.Parse throws on a null or
            // malformed task.Id before any SQL runs, and the catch logs and rethrows it. Result is
            // sent as SQL NULL when absent. Configuration, Progress and ResourceUsage are always
            // serialized, so a null among them arrives as the JSON text null and is stored as a
            // JSONB null rather than SQL NULL.
            var storedTask = new
            {
                Id = Guid.Parse(task.Id),
                UserId = task.UserId,
                ModelName = task.ModelName,
                ModelType = task.ModelType.ToString(),
                Purpose = task.Purpose,
                Status = task.Status.ToString(),
                Configuration = JsonSerializer.Serialize(task.Configuration),
                TrainingDataPath = task.TrainingData?.DataPath,
                ValidationDataPath = task.ValidationData?.DataPath,
                EnableReflex = task.EnableReflex,
                Priority = task.Priority.ToString(),
                CreatedAt = task.CreatedAt,
                StartedAt = task.StartedAt,
                CompletedAt = task.CompletedAt,
                Progress = JsonSerializer.Serialize(task.Progress),
                Result = task.Result != null ? JsonSerializer.Serialize(task.Result) : null,
                ErrorMessage = task.ErrorMessage,
                ResourceUsage = JsonSerializer.Serialize(task.ResourceUsage)
            };

            // On a repeat save with the same id, only status, timing, progress, result, error and
            // resource columns are overwritten. User, model name and type, purpose, configuration,
            // data paths, reflex flag, priority and created_at keep their first-insert values. For
            // example, saving a task again after changing its Priority leaves the stored priority
            // unchanged.
            const string sql = @"
                INSERT INTO training_tasks (
                    id, user_id, model_name, model_type, purpose, status,
                    configuration, training_data_path, validation_data_path,
                    enable_reflex, priority, created_at, started_at, completed_at,
                    progress, result, error_message, resource_usage
                )
                VALUES (
                    @Id, @UserId, @ModelName, @ModelType, @Purpose, @Status,
                    CAST(@Configuration AS JSONB), @TrainingDataPath, @ValidationDataPath,
                    @EnableReflex, @Priority, @CreatedAt, @StartedAt, @CompletedAt,
                    CAST(@Progress AS JSONB), CAST(@Result AS JSONB), @ErrorMessage, CAST(@ResourceUsage AS JSONB)
                )
                ON CONFLICT (id) DO UPDATE SET
                    status = EXCLUDED.status,
                    started_at = EXCLUDED.started_at,
                    completed_at = EXCLUDED.completed_at,
                    progress = EXCLUDED.progress,
                    result = EXCLUDED.result,
                    error_message = EXCLUDED.error_message,
                    resource_usage = EXCLUDED.resource_usage;";

            await _postgreSQLService.ExecuteNonQueryAsync("sydario", sql, storedTask);

            _logger.LogInformation("训练任务保存成功: 任务ID={TaskId}", task.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存训练任务失败: 任务ID={TaskId}", task.Id);
            // Unlike the read methods, a failed save reaches the caller after it is logged.
            throw;
        }
    }

    /// <summary>
    /// 获取训练任务
    /// </summary>
    public async Task<TrainingTask?> GetTrainingTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        try
        {
            const string sql = @"
                SELECT id, user_id, model_name, model_type, purpose, status,
                       configuration, training_data_path, validation_data_path,
                       enable_reflex, priority, created_at, started_at, completed_at,
                       progress, result, error_message, resource_usage
                FROM training_tasks
                WHERE id = @TaskId;";

            // A malformed taskId makes Guid.Parse throw here, and the catch turns that into null,
            // the same result as a task that does not exist.
            var parameters = new
            {
                TaskId = Guid.Parse(taskId)
            };

            var results = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", sql, parameters);
            // id is the column ON CONFLICT relies on in SaveTrainingTaskAsync, so at most one row
            // matches, and FirstOrDefault yields null when none does.
            var result = results.FirstOrDefault();

            if (result == null) return null;

            return MapToTrainingTask(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取训练任务失败: 任务ID={TaskId}", taskId);
            return null;
        }
    }

    /// <summary>
    /// 获取用户的训练任务列表
    /// </summary>
    public async Task<TrainingTask[]> GetUserTrainingTasksAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            const string sql = @"
                SELECT id, user_id, model_name, model_type, purpose, status,
                       configuration, training_data_path, validation_data_path,
                       enable_reflex, priority, created_at, started_at, completed_at,
                       progress, result, error_message, resource_usage
                FROM training_tasks
                WHERE user_id = @UserId
                ORDER BY created_at DESC;";

            var parameters = new
            {
                UserId = userId
            };

            var results = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", sql, parameters);
            // Each dynamic row, newest first, goes through MapToTrainingTask. An error in the
            // query or in mapping any single row discards the whole list and returns an empty
            // array.
            return results.Select(MapToTrainingTask).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取用户训练任务列表失败: 用户ID={UserId}", userId);
            return Array.Empty<TrainingTask>();
        }
    }

    /// <summary>
    /// 保存用户训练模型
    /// </summary>
    public async Task SaveUserTrainedModelAsync(UserTrainedModel model, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("保存用户训练模型到数据库: 模型ID={ModelId}", model.Id);

            // A null or empty TrainingTaskId is stored as SQL NULL instead of being parsed, so a
            // model without a source task can still be saved. Any other value must be a valid
            // Guid, or the save throws. Tags is passed as is, with no JSON conversion, unlike
            // PerformanceMetrics.
            var storedModel = new
            {
                Id = Guid.Parse(model.Id),
                UserId = model.UserId,
                ModelName = model.ModelName,
                ModelType = model.ModelType.ToString(),
                Version = model.Version,
                TrainingTaskId = string.IsNullOrEmpty(model.TrainingTaskId) ? (Guid?)null : Guid.Parse(model.TrainingTaskId),
                ModelFilePath = model.ModelFilePath,
                ModelSize = model.ModelSize,
                Accuracy = model.Accuracy,
                IsActive = model.IsActive,
                IsReflexModel = model.IsReflexModel,
                CreatedAt = model.CreatedAt,
                LastUsedAt = model.LastUsedAt,
                UsageCount = model.UsageCount,
                Description = model.Description,
                EstimatedResponseTime = model.EstimatedResponseTime,
                Tags = model.Tags,
                PerformanceMetrics = JsonSerializer.Serialize(model.PerformanceMetrics)
            };

            // On conflict, only last_used_at, usage_count, is_active and performance_metrics
            // change. Name, version, file path, size, accuracy, description, tags and the rest
            // keep their first-insert values. Saving an existing model again with a higher
            // UsageCount and a new LastUsedAt therefore updates just those fields.
            const string sql = @"
                INSERT INTO user_trained_models (
                    id, user_id, model_name, model_type, version, training_task_id,
                    model_file_path, model_size, accuracy, is_active, is_reflex_model,
                    created_at, last_used_at, usage_count, description,
                    estimated_response_time, tags, performance_metrics
                )
                VALUES (
                    @Id, @UserId, @ModelName, @ModelType, @Version, @TrainingTaskId,
                    @ModelFilePath, @ModelSize, @Accuracy, @IsActive, @IsReflexModel,
                    @CreatedAt, @LastUsedAt, @UsageCount, @Description,
                    @EstimatedResponseTime, @Tags, CAST(@PerformanceMetrics AS JSONB)
                )
                ON CONFLICT (id) DO UPDATE SET
                    last_used_at = EXCLUDED.last_used_at,
                    usage_count = EXCLUDED.usage_count,
                    is_active = EXCLUDED.is_active,
                    performance_metrics = EXCLUDED.performance_metrics;";

            await _postgreSQLService.ExecuteNonQueryAsync("sydario", sql, storedModel);

            _logger.LogInformation("用户训练模型保存成功: 模型ID={ModelId}", model.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存用户训练模型失败: 模型ID={ModelId}", model.Id);
            throw;
        }
    }

    /// <summary>
    /// 停用其他用户同类型模型（保留一个激活）
    /// </summary>
    public async Task<string[]> DeactivateOtherUserModelsAsync(string userId, ModelType modelType, string keepModelId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Switches off every active model of this user and type except keepModelId, and
            // RETURNING reports only the rows it changed. For example, with A, B and C active and
            // B kept, A and C come back. A second identical call returns nothing, because they no
            // longer satisfy is_active = true. The kept model's own flag is not touched, so it
            // stays as it was.
            const string sql = @"
                UPDATE user_trained_models
                SET is_active = false
                WHERE user_id = @UserId
                  AND model_type = @ModelType
                  AND id <> @KeepModelId
                  AND is_active = true
                RETURNING id::text;";

            // model_type is compared as the enum name, which matches the ToString form that
            // SaveUserTrainedModelAsync stores.
            var parameters = new
            {
                UserId = userId,
                ModelType = modelType.ToString(),
                KeepModelId = Guid.Parse(keepModelId)
            };

            var results = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", sql, parameters);
            // The id::text cast in the SQL delivers each id as text, and the explicit string cast
            // on the dynamic value depends on that.
            return results.Select(r => (string)r.id).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "停用其他用户模型失败: 用户={UserId}, 类型={ModelType}", userId, modelType);
            // A successful call that changed nothing also returns an empty array, so the caller
            // sees a failure and a no-op the same way.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// 删除用户训练模型记录
    /// </summary>
    public async Task<bool> DeleteUserTrainedModelAsync(string modelId, CancellationToken cancellationToken = default)
    {
        try
        {
            const string sql = @"DELETE FROM user_trained_models WHERE id = @ModelId;";

            // Since id is unique (ON CONFLICT (id) requires it), the count is 1 when the model
            // existed and 0 otherwise. A malformed modelId throws in Guid.Parse and ends up as
            // false.
            var affected = await _postgreSQLService.ExecuteNonQueryAsync("sydario", sql, new { ModelId = Guid.Parse(modelId) });
            return affected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除用户训练模型失败: 模型ID={ModelId}", modelId);
            return false;
        }
    }

    /// <summary>
    /// 按ID获取用户训练模型（跨用户）
    /// </summary>
    public async Task<UserTrainedModel?> GetUserTrainedModelByIdAsync(string modelId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Matches on id alone, with no user_id condition, so a model belonging to any user can
            // be returned. LIMIT 1 caps the result at one row.
            const string sql = @"
                SELECT id, user_id, model_name, model_type, version, training_task_id,
                       model_file_path, model_size, accuracy, is_active, is_reflex_model,
                       created_at, last_used_at, usage_count, description,
                       estimated_response_time, tags, performance_metrics
                FROM user_trained_models
                WHERE id = @ModelId
                LIMIT 1;";

            var results = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", sql, new { ModelId = Guid.Parse(modelId) });
            var result = results.FirstOrDefault();

            return result == null ? null : MapToUserTrainedModel(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "按ID获取用户训练模型失败: 模型ID={ModelId}", modelId);
            return null;
        }
    }

    /// <summary>
    /// 获取用户的训练模型列表
    /// </summary>
    public async Task<UserTrainedModel[]> GetUserTrainedModelsAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns active and inactive models alike, newest first, while
            // GetActiveUserTrainedModelsAsync runs the same query with an is_active filter.
            const string sql = @"
                SELECT id, user_id, model_name, model_type, version, training_task_id,
                       model_file_path, model_size, accuracy, is_active, is_reflex_model,
                       created_at, last_used_at, usage_count, description,
                       estimated_response_time, tags, performance_metrics
                FROM user_trained_models
                WHERE user_id = @UserId
                ORDER BY created_at DESC;";

            var parameters = new
            {
                UserId = userId
            };

            var results = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", sql, parameters);
            return results.Select(MapToUserTrainedModel).ToArray();
        }
        catch (Exception ex)
        {
            // 表可能尚未初始化或当前用户暂无数据，降级为空列表避免影响管理端展示
            _logger.LogWarning("获取用户训练模型列表失败（可能尚无训练表或数据）: 用户ID={UserId}, {Error}", userId, ex.Message);
            return Array.Empty<UserTrainedModel>();
        }
    }

    /// <summary>
    /// 获取用户激活的模型列表
    /// </summary>
    public async Task<UserTrainedModel[]> GetActiveUserTrainedModelsAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Same columns and ordering as GetUserTrainedModelsAsync, restricted to rows whose
            // is_active flag is true.
            const string sql = @"
                SELECT id, user_id, model_name, model_type, version, training_task_id,
                       model_file_path, model_size, accuracy, is_active, is_reflex_model,
                       created_at, last_used_at, usage_count, description,
                       estimated_response_time, tags, performance_metrics
                FROM user_trained_models
                WHERE user_id = @UserId AND is_active = true
                ORDER BY created_at DESC;";

            var parameters = new
            {
                UserId = userId
            };

            var results = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", sql, parameters);
            return results.Select(MapToUserTrainedModel).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取激活的用户训练模型列表失败: 用户ID={UserId}", userId);
            return Array.Empty<UserTrainedModel>();
        }
    }

    /// <summary>
    /// 保存路由反馈数据
    /// </summary>
    public async Task SaveRoutingFeedbackAsync(
        string userId,
        string userInput,
        string systemResponse,
        string routingOutputJson,
        bool isCorrect,
        string? feedbackReason = null,
        string? sessionId = null,
        Guid? turnId = null,
        Dictionary<string, object?>? metadata = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("保存路由反馈: 用户ID={UserId}, 是否正确={IsCorrect}", userId, isCorrect);

            // Taken once, in UTC, so the update and any fallback insert record the same time.
            var feedbackTimestamp = DateTime.UtcNow;
            // A null metadata dictionary becomes SQL NULL through the JSONB cast, not the JSON
            // text null.
            var metadataJson = metadata != null ? JsonSerializer.Serialize(metadata) : null;

            // With a turnId, new feedback for the same user and turn replaces the earlier
            // feedback; without one, every call appends a new row.
            if (turnId.HasValue)
            {
                var updateParameters = new
                {
                    UserId = userId,
                    UserInput = userInput,
                    SystemResponse = systemResponse,
                    RoutingOutput = routingOutputJson,
                    IsCorrect = isCorrect,
                    FeedbackTimestamp = feedbackTimestamp,
                    FeedbackReason = feedbackReason,
                    SessionId = sessionId,
                    TurnId = turnId,
                    Metadata = metadataJson
                };

                // user_id and turn_id are only matched and id is left as it was. Every other field
                // is overwritten, so a null feedbackReason, sessionId or metadata clears an
                // earlier value.
                const string updateSql = @"
                UPDATE routing_feedback SET
                    user_input = @UserInput,
                    system_response = @SystemResponse,
                    routing_output = CAST(@RoutingOutput AS JSONB),
                    is_correct = @IsCorrect,
                    feedback_timestamp = @FeedbackTimestamp,
                    feedback_reason = @FeedbackReason,
                    session_id = @SessionId,
                    metadata = CAST(@Metadata AS JSONB)
                WHERE user_id = @UserId AND turn_id = @TurnId;";

                var affected = await _postgreSQLService.ExecuteNonQueryAsync("sydario", updateSql, updateParameters);
                // Zero affected rows means there is no feedback yet for this user and turn, so a
                // row with a fresh id is inserted instead. If several rows already share the user
                // and turn, the update above changes all of them.
                if (affected == 0)
                {
                    var insertParameters = new
                    {
                        Id = Guid.NewGuid(),
                        UserId = userId,
                        UserInput = userInput,
                        SystemResponse = systemResponse,
                        RoutingOutput = routingOutputJson,
                        IsCorrect = isCorrect,
                        FeedbackTimestamp = feedbackTimestamp,
                        FeedbackReason = feedbackReason,
                        SessionId = sessionId,
                        TurnId = turnId,
                        Metadata = metadataJson
                    };

                    const string insertSql = @"
                INSERT INTO routing_feedback (
                    id, user_id, user_input, system_response, routing_output,
                    is_correct, feedback_timestamp, feedback_reason,
                    session_id, turn_id, metadata
                )
                VALUES (
                    @Id, @UserId, @UserInput, @SystemResponse, CAST(@RoutingOutput AS JSONB),
                    @IsCorrect, @FeedbackTimestamp, @FeedbackReason,
                    @SessionId, @TurnId, CAST(@Metadata AS JSONB)
                );";

                    await _postgreSQLService.ExecuteNonQueryAsync("sydario", insertSql, insertParameters);
                }
            }
            else
            {
                // TurnId is null on this path, and NULL never equals anything in SQL, so the
                // update branch can never match this row later.
                var insertParameters = new
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    UserInput = userInput,
                    SystemResponse = systemResponse,
                    RoutingOutput = routingOutputJson,
                    IsCorrect = isCorrect,
                    FeedbackTimestamp = feedbackTimestamp,
                    FeedbackReason = feedbackReason,
                    SessionId = sessionId,
                    TurnId = turnId,
                    Metadata = metadataJson
                };

                const string insertSql = @"
                INSERT INTO routing_feedback (
                    id, user_id, user_input, system_response, routing_output,
                    is_correct, feedback_timestamp, feedback_reason,
                    session_id, turn_id, metadata
                )
                VALUES (
                    @Id, @UserId, @UserInput, @SystemResponse, CAST(@RoutingOutput AS JSONB),
                    @IsCorrect, @FeedbackTimestamp, @FeedbackReason,
                    @SessionId, @TurnId, CAST(@Metadata AS JSONB)
                );";

                await _postgreSQLService.ExecuteNonQueryAsync("sydario", insertSql, insertParameters);
            }

            _logger.LogInformation("路由反馈保存成功: 用户ID={UserId}", userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存路由反馈失败: 用户ID={UserId}", userId);
            // Rethrown so the caller learns that the feedback was not stored.
            throw;
        }
    }
}
