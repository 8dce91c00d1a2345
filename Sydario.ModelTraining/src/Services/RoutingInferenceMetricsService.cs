/*
 * Wraps persistence for routing inference records and quality summaries, forwarding both calls to
 * TrainingPersistenceService.
 */
using Sydario.ModelTraining.API;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

public class RoutingInferenceMetricsService
{
    private readonly TrainingPersistenceService _persistenceService;
    private readonly IWslContainerdLogger _logger;

    public RoutingInferenceMetricsService(
        TrainingPersistenceService persistenceService,
        IWslContainerdLogger logger)
    {
        _persistenceService = persistenceService ?? throw new ArgumentNullException(nameof(persistenceService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task RecordInferenceAsync(
        string userId,
        string? sessionId,
        Guid? turnId,
        string? userInput,
        string predictedNextAction,
        float? confidence,
        string inferenceSource,
        string? modelId = null,
        string? modelName = null,
        CancellationToken cancellationToken = default)
    {
        // Inferences with no user or no predicted action are dropped silently, returning a
        // completed task without touching persistence.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(predictedNextAction))
            return Task.CompletedTask;

        return _persistenceService.SaveRoutingInferenceLogAsync(
            userId,
            sessionId,
            turnId,
            userInput,
            predictedNextAction,
            confidence,
            inferenceSource,
            modelId,
            modelName,
            cancellationToken);
    }

    public Task<RoutingQualitySummary> GetQualitySummaryAsync(
        string userId,
        int lookbackDays = 30,
        CancellationToken cancellationToken = default)
    {
        // lookbackDays is forwarded unchecked and defaults to 30.
        return _persistenceService.GetRoutingQualitySummaryAsync(userId, lookbackDays, cancellationToken);
    }
}
