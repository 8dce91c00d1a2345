/*
 * Converts one dynamically typed database row into a UserTrainedModel, reading snake_case columns
 * and filling defaults for nullable ones so callers always receive a fully populated object.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// Serviço de persistência de modelos treinados usando Sydario.PostgreSQL
/// </summary>
public partial class TrainingPersistenceService
{
    /// <summary>
    /// Enum.Parse throws when model_type does not exactly name a ModelType member, so an unknown
    /// stored value makes the whole mapping fail.
    /// </summary>
    private UserTrainedModel MapToUserTrainedModel(dynamic row)
    {
        // Null fallbacks: a model never used reports created_at as LastUsedAt, IsActive defaults
        // to true, response time to two seconds, and missing tags or metrics become empty
        // collections.
        return new UserTrainedModel
        {
            Id = row.id.ToString(),
            UserId = row.user_id,
            ModelName = row.model_name,
            ModelType = Enum.Parse<ModelType>(row.model_type),
            Version = row.version,
            TrainingTaskId = row.training_task_id?.ToString() ?? string.Empty,
            ModelFilePath = row.model_file_path,
            ModelSize = row.model_size ?? 0,
            Accuracy = row.accuracy != null ? Convert.ToSingle(row.accuracy) : 0f,
            IsActive = row.is_active ?? true,
            IsReflexModel = row.is_reflex_model ?? false,
            CreatedAt = row.created_at,
            LastUsedAt = row.last_used_at ?? row.created_at,
            UsageCount = row.usage_count ?? 0,
            Description = row.description ?? string.Empty,
            EstimatedResponseTime = row.estimated_response_time ?? TimeSpan.FromSeconds(2),
            Tags = row.tags != null ? ((string[])row.tags).ToArray() : Array.Empty<string>(),
            PerformanceMetrics = DeserializeJson<Dictionary<string, float>>(row.performance_metrics) 
                ?? new Dictionary<string, float>()
        };
    }
}
