/*
 * Writes a snapshot of a user's routing feedback, derived training samples, negative-input
 * blocklist and data report to an indented JSON file, then returns the file's path. Each of the
 * three parts comes from its own call, so they are separate reads of the store rather than one
 * consistent query.
 */
using System.Text.Json;
using WslContainerd.Logging.Abstractions;
using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 将训练数据与路由反馈导出为 JSON，便于迭代对照，无需等下次自动训练
/// </summary>
public class RoutingTrainingDataExportService
{
    private readonly TrainingPersistenceService _persistenceService;
    private readonly RoutingTrainingDataService _trainingDataService;
    private readonly IWslContainerdLogger _logger;

    public RoutingTrainingDataExportService(
        TrainingPersistenceService persistenceService,
        RoutingTrainingDataService trainingDataService,
        IWslContainerdLogger logger)
    {
        _persistenceService = persistenceService;
        _trainingDataService = trainingDataService;
        _logger = logger;
    }

    public async Task<string> ExportToFileAsync(string userId, string? outputDirectory = null, CancellationToken cancellationToken = default)
    {
        var directory = outputDirectory ?? ModelTrainingPaths.ExportsRoot;
        Directory.CreateDirectory(directory);

        // The name carries a UTC timestamp to the second, so two exports for the same user within
        // one second share a path and the later one overwrites the earlier.
        var fileName = $"routing_training_{userId}_{DateTime.UtcNow:yyyyMMddHHmmss}.json";
        var path = Path.Combine(directory, fileName);

        // The feedback section is fetched with the flag false and a cap of 50000 rows, while the
        // report below is built from at most 10000 rows.
        var allFeedback = await _persistenceService.GetRoutingFeedbackForTrainingAsync(
            userId, false, 50000, cancellationToken);
        var package = await _trainingDataService.PrepareTrainingPackageFromFeedbackAsync(
            userId, true, 50000, cancellationToken);
        var report = await _trainingDataService.GetTrainingDataReportAsync(
            userId, true, 10000, cancellationToken);

        var payload = new
        {
            exportedAt = DateTime.UtcNow,
            userId,
            feedbackCount = allFeedback.Length,
            feedback = allFeedback,
            trainingSamples = package.TrainingData.Samples,
            negativeInputBlocklist = package.NegativeInputBlocklist,
            report
        };

        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, cancellationToken);
        _logger.LogInformation("训练数据已导出: 用户={UserId}, 路径={Path}", userId, path);
        return path;
    }
}
