using Sydario.ModelTraining.API;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;

namespace Sydario.IntelligentRouting.Models;

/// <summary>
/// Picks the model for a task from its type, complexity and the user's preferences.
/// </summary>
public interface IModelSelector
{
    /// <summary>The model configuration to use for the task.</summary>
    Task<ModelConfiguration> SelectModelAsync(
        TaskType taskType,
        ComplexityLevel complexity,
        UserPreferences preferences,
        CancellationToken cancellationToken = default);

    /// <summary>Performance figures of a model.</summary>
    Task<ModelPerformance> GetModelPerformanceAsync(string modelName);

    /// <summary>Whether the user has a trained model for this task type.</summary>
    Task<bool> HasUserTrainedModelAsync(string userId, TaskType taskType);
}
