/*
 * Exports one user's trajectory records to a JSON lines file. Records come from the first
 * registered corpus source of kind TrajectoryTable that is implemented, loaded with default
 * options. Email-like strings and long digit runs are masked in inputs, responses and message
 * contents. Each record is written as one compact JSON line in UTF-8, and the result reports the
 * path with counts of records marked correct and incorrect.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Personal;

public sealed class TrainingTrajectoryExporter : ITrainingTrajectoryExporter
{
    /// <summary>
    /// WriteIndented false keeps each record on a single line, as the JSON lines format requires.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IEnumerable<ITrainingCorpusSource> _sources;
    private readonly IWslContainerdLogger _logger;

    public TrainingTrajectoryExporter(IEnumerable<ITrainingCorpusSource> sources, IWslContainerdLogger logger)
    {
        _sources = sources;
        _logger = logger;
    }

    public async Task<TrajectoryExportResult> ExportJsonlAsync(
        string userId,
        string outputDirectory = null,
        CancellationToken cancellationToken = default)
    {
        // First throws InvalidOperationException when no source matches, instead of writing an
        // empty file.
        var source = _sources.First(s => s.Kind == TrainingCorpusSourceKind.TrajectoryTable && s.IsImplemented);
        // A fresh CorpusLoadOptions applies its defaults, and this method offers no way to change
        // them.
        var records = await source.LoadAsync(userId, new CorpusLoadOptions(), cancellationToken);
        foreach (var record in records)
        {
            // Redaction rewrites the loaded records in place before writing. Null text comes back
            // as an empty string.
            record.UserInput = LightRedact(record.UserInput);
            record.AssistantResponse = LightRedact(record.AssistantResponse);
            foreach (var m in record.Messages) m.Content = LightRedact(m.Content);
        }

        var dir = outputDirectory ?? Path.Combine(ModelTrainingPaths.ExportsRoot, "trajectories");
        Directory.CreateDirectory(dir);

        // The name uses local time to the second. Because the writer opens with append false, an
        // earlier file with the same name is overwritten.
        var path = Path.Combine(dir, $"trajectory_{Sanitize(userId)}_{DateTime.Now:yyyyMMddHHmmss}.jsonl");
        // UTF8Encoding(false) writes no byte-order mark.
        await using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await writer.WriteLineAsync(JsonSerializer.Serialize(record, JsonOptions));
        }

        var result = new TrajectoryExportResult
        {
            FilePath = path,
            RecordCount = records.Count,
            CorrectCount = records.Count(r => r.IsCorrect == true),
            IncorrectCount = records.Count(r => r.IsCorrect == false)
        };
        _logger.LogInformation("轨迹导出完成: {Path} count={Count}", path, result.RecordCount);
        return result;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes an underscore; for example, a.b@c
    /// becomes a_b_c.
    /// </summary>
    private static string Sanitize(string userId) =>
        string.Concat(userId.Select(c => char.IsLetterOrDigit(c) ? c : '_'));

    private static string LightRedact(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Email-shaped text is replaced first. Then any standalone run of 11 or more digits
        // becomes [num]: 12345678901 is masked, a 10-digit run is kept, and digits joined to
        // letters, as in abc12345678901, have no word boundary and stay.
        text = Regex.Replace(text, @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", "[email]");
        text = Regex.Replace(text, @"\b\d{11,}\b", "[num]");
        return text;
    }
}
