/*
 * Converts one dynamically typed database row into a TrainingTask, parsing enum columns from their
 * stored names and JSON columns through DeserializeJson, and substituting defaults where nullable
 * columns are empty.
 */
using System;
using Sydario.ModelTraining.API;
using Microsoft.Extensions.Logging;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// Persistence service for training tasks and models using PostgreSQL.
/// </summary>
public partial class TrainingPersistenceService
{
    /// <summary>
    /// Map database row to TrainingTask.
    /// </summary>
    private TrainingTask MapToTrainingTask(dynamic row)
    {
        // Enum.Parse throws when model_type or status holds a null or unknown name, while a null
        // priority falls back to "Normal" and a null enable_reflex to true. Data sources are
        // rebuilt with SourceType fixed to Database, and ValidationData stays null without a path.
        // Progress and ResourceUsage get fresh empty objects when deserialization yields null, but
        // Result may remain null.
        return new TrainingTask
        {
            Id = row.id.ToString(),
            UserId = row.user_id,
            ModelName = row.model_name,
            ModelType = Enum.Parse<ModelType>(row.model_type),
            Purpose = row.purpose ?? string.Empty,
            Status = Enum.Parse<TrainingTaskStatus>(row.status),
            Configuration = DeserializeJson<TrainingConfiguration>(row.configuration),
            TrainingData = new TrainingData
            {
                DataPath = row.training_data_path,
                SourceType = DataSourceType.Database
            },
            ValidationData = row.validation_data_path != null ? new TrainingData
            {
                DataPath = row.validation_data_path,
                SourceType = DataSourceType.Database
            } : null,
            EnableReflex = row.enable_reflex ?? true,
            Priority = Enum.Parse<TrainingPriority>(row.priority ?? "Normal"),
            CreatedAt = row.created_at,
            StartedAt = row.started_at,
            CompletedAt = row.completed_at,
            Progress = DeserializeJson<TrainingProgress>(row.progress) ?? new TrainingProgress(),
            Result = DeserializeJson<TrainingResult>(row.result),
            ErrorMessage = row.error_message,
            ResourceUsage = DeserializeJson<ResourceUsage>(row.resource_usage) ?? new ResourceUsage()
        };
    }
}
