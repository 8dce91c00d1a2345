/*
 * Loads a user's routing feedback rows and turns them into trajectory records labelled "live" or
 * "debug_import". Rows are filtered in memory by the options before mapping, so the result can be
 * shorter than the store's limit.
 */
using Sydario.ModelTraining.Services;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Personal;

public sealed class LiveConversationCorpusSource : ITrainingCorpusSource
{
    private readonly TrainingPersistenceService _persistence;
    private readonly IWslContainerdLogger _logger;

    public LiveConversationCorpusSource(TrainingPersistenceService persistence, IWslContainerdLogger logger)
    {
        _persistence = persistence;
        _logger = logger;
    }

    public TrainingCorpusKind Kind => TrainingCorpusKind.LiveConversation;
    public bool IsImplemented => true;
    public string DisplayName => "真实对话 / 反馈";

    public async Task<IReadOnlyList<TrajectoryRecord>> LoadAsync(
        string userId,
        CorpusLoadOptions options,
        CancellationToken cancellationToken = default)
    {
        // Incorrect rows are fetched only when IncludeIncorrectFeedback asks for them. The limit
        // is at least 1 even when MaxRecords is zero or negative.
        RoutingFeedbackData[] rows = await _persistence.GetRoutingFeedbackForTrainingAsync(
            userId,
            onlyCorrect: !options.IncludeIncorrectFeedback,
            limit: Math.Max(1, options.MaxRecords),
            cancellationToken);

        // Capacity is the fetched row count, an upper bound because the loop only drops rows.
        var list = new List<TrajectoryRecord>(rows.Length);
        foreach (RoutingFeedbackData row in rows)
        {
            if (options.ExcludeCapabilityRefuse && CorpusMapping.LooksLikeCapabilityRefuse(row))
                continue;
            // With IncludeIncorrectFeedback off, any row not marked correct is skipped even if the
            // store returned it.
            if (!options.IncludeIncorrectFeedback && !row.IsCorrect)
                continue;

            // Import rows are kept here too, only labelled "debug_import" instead of "live".
            bool isDebug = CorpusMapping.IsDebugImport(row);
            list.Add(CorpusMapping.Map(row, sourceKind: isDebug ? "debug_import" : "live"));
        }

        // The logged count is after filtering, so it can be lower than the number of rows fetched.
        _logger.LogDebug("语料加载: user={UserId} count={Count}", userId, list.Count);
        return list;
    }
}
