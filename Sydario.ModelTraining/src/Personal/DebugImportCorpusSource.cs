/*
 * Corpus source that yields only the feedback rows marked as debug or test imports. LoadAsync asks
 * persistence for the user's correct-only rows and keeps those accepted by
 * CorpusMapping.IsDebugImport. It can drop capability refusals, then maps the remaining rows with
 * the source kind "debug_import".
 */
using Sydario.ModelTraining.Services;

namespace Sydario.ModelTraining.Personal;

public sealed class DebugImportCorpusSource : ITrainingCorpusSource
{
    private readonly TrainingPersistenceService _persistence;

    public DebugImportCorpusSource(TrainingPersistenceService persistence)
    {
        _persistence = persistence;
    }

    public TrainingCorpusKind Kind => TrainingCorpusKind.DebugImport;
    public bool IsImplemented => true;
    public string DisplayName => "Debug 测试导入";

    public async Task<IReadOnlyList<TrajectoryRecord>> LoadAsync(
        string userId,
        CorpusLoadOptions options,
        CancellationToken cancellationToken = default)
    {
        // MaxRecords is floored at 1, so zero or a negative value asks for one row. The limit
        // applies before the import filter runs, so fewer rows than the limit can come back.
        RoutingFeedbackData[] rows = await _persistence.GetRoutingFeedbackForTrainingAsync(
            userId,
            onlyCorrect: true,
            limit: Math.Max(1, options.MaxRecords),
            cancellationToken);

        return rows
            .Where(CorpusMapping.IsDebugImport)
            .Where(r => !options.ExcludeCapabilityRefuse || !CorpusMapping.LooksLikeCapabilityRefuse(r))
            .Select(r => CorpusMapping.Map(r, "debug_import"))
            .ToList();
    }
}
