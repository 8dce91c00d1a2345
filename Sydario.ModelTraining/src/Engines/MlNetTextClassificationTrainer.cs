/*
 * Trains a text classifier from training samples and writes the result into an output directory.
 * Samples are cleaned and labelled first, then counted per label. With too few usable samples or
 * distinct labels, only a JSON file of label statistics is written, and its majority-label ratio
 * is reported as the accuracy. Otherwise an ML.NET pipeline is fitted on an 80/20 split of the
 * rows. The model is saved as a .zip, an ONNX export is attempted, and a metadata JSON is written.
 * The returned result says which path was taken and where the files are.
 */
using Sydario.ModelTraining.API;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Transforms.Text;
using System.Text.Json;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// Shared ML.NET text classification trainer.
/// Produces an actual .zip model file (and best-effort ONNX).
/// Falls back to label-distribution stats when there are too few samples or distinct labels.
/// </summary>
public static class MlNetTextClassificationTrainer
{
    /// <summary>
    /// Prepared-sample count below which the ML.NET path is skipped; it is checked together with
    /// MinDistinctLabels.
    /// </summary>
    public const int MinSamplesForMlNet = 4;
    public const int MinDistinctLabels = 2;

    /// <summary>
    /// labelExtractor maps each raw sample label to the label used for training. Both returned
    /// paths set Success to true and leave ErrorMessage unset, so a failure inside ML.NET or in
    /// file writing reaches the caller as an exception.
    /// </summary>
    public static async Task<MlNetTrainingResult> TrainAsync(
        TrainingSample[] samples,
        string outputDir,
        string modelBaseName,
        Func<string, string> labelExtractor,
        CancellationToken cancellationToken = default)
    {
        // Both paths write files into outputDir, so it must exist first; the call does nothing if
        // the directory is already there.
        Directory.CreateDirectory(outputDir);
        var prepared = PrepareSamples(samples, labelExtractor);
        // Labels are counted case-insensitively here, while the rows given to ML.NET keep their
        // original casing.
        var stats = BuildLabelStats(prepared);

        // Example: ten samples that are all labelled positive give one distinct label, so only the
        // statistics file is written.
        if (prepared.Length < MinSamplesForMlNet || stats.LabelCounts.Count < MinDistinctLabels)
        {
            // ML.NET cannot build a multiclass classifier with <2 classes; emit legacy stats.
            var legacy = await SaveLegacyStatsModelAsync(outputDir, modelBaseName, stats, cancellationToken);
            return new MlNetTrainingResult
            {
                Success = true,
                UsedMlNet = false,
                ModelFilePath = legacy,
                MetadataFilePath = legacy,
                Accuracy = stats.EstimatedAccuracy,
                Loss = 1.0f - stats.EstimatedAccuracy,
                Stats = stats
            };
        }

        // The synchronous ML.NET work runs on a worker thread. Passing the token stops the work
        // from starting at all if cancellation was already requested.
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The fixed seed makes the split and the training repeatable, so the same data gives
            // the same model.
            var mlContext = new MLContext(seed: 42);
            var rows = prepared.Select(s => new TextRow { Text = s.Input, Label = s.Label }).ToList();
            var dataView = mlContext.Data.LoadFromEnumerable(rows);

            // About a fifth of the rows are held out for evaluation; with ten rows, that is
            // roughly two test rows.
            var split = mlContext.Data.TrainTestSplit(dataView, testFraction: 0.2, seed: 42);

            // Label strings become keys for the trainer, and MapKeyToValue turns the predicted key
            // back into the label text. The saved model therefore outputs a string PredictedLabel,
            // which is what MlNetZipPredictor reads.
            var pipeline = mlContext.Transforms.Conversion
                .MapValueToKey("LabelKey", nameof(TextRow.Label))
                .Append(mlContext.Transforms.Text.FeaturizeText("Features", nameof(TextRow.Text)))
                .Append(mlContext.MulticlassClassification.Trainers.SdcaMaximumEntropy(
                    labelColumnName: "LabelKey", featureColumnName: "Features"))
                .Append(mlContext.Transforms.Conversion.MapKeyToValue("PredictedLabel"));

            var model = pipeline.Fit(split.TrainSet);
            var predictions = model.Transform(split.TestSet);
            // Scores the held-out rows. The column names must match the ones produced by the
            // pipeline above.
            var metrics = mlContext.MulticlassClassification.Evaluate(
                predictions, labelColumnName: "LabelKey", scoreColumnName: "Score",
                predictedLabelColumnName: "PredictedLabel");

            // MacroAccuracy averages accuracy per class. Writing it into stats replaces the
            // majority ratio, so the metadata records the model's measured accuracy.
            var accuracy = (float)metrics.MacroAccuracy;
            var logLoss = (float)metrics.LogLoss;
            stats.EstimatedAccuracy = accuracy;

            var mlModelPath = Path.Combine(outputDir, modelBaseName + ".zip");
            // The training schema is saved with the model so that loading it can rebuild the input
            // columns.
            mlContext.Model.Save(model, split.TrainSet.Schema, mlModelPath);

            string outputFormat = "mlnet_zip";
            try
            {
                var onnxPath = Path.Combine(outputDir, modelBaseName + ".onnx");
                using (var onnxStream = File.Create(onnxPath))
                {
                    mlContext.Model.ConvertToOnnx(model, split.TrainSet, onnxStream);
                }
                var onnxInfo = new FileInfo(onnxPath);
                // A zero-length file counts as a failed export and is removed, which leaves the
                // format as mlnet_zip.
                if (onnxInfo.Length > 0)
                {
                    outputFormat = "mlnet_zip+onnx";
                }
                else
                {
                    File.Delete(onnxPath);
                }
            }
            catch
            {
                // ONNX export is best-effort; the .zip model is the source of truth.
                try
                {
                    // Only an empty leftover .onnx file is deleted, and any error from this
                    // cleanup is ignored.
                    var onnxPath = Path.Combine(outputDir, modelBaseName + ".onnx");
                    if (File.Exists(onnxPath) && new FileInfo(onnxPath).Length <= 0)
                    {
                        File.Delete(onnxPath);
                    }
                }
                catch { }
            }

            // Waits synchronously because this runs inside the Task.Run delegate, which returns a
            // plain result.
            var metadataPath = SaveMetadataAsync(outputDir, modelBaseName, stats, outputFormat, cancellationToken).GetAwaiter().GetResult();

            return new MlNetTrainingResult
            {
                Success = true,
                UsedMlNet = true,
                ModelFilePath = mlModelPath,
                MetadataFilePath = metadataPath,
                Accuracy = accuracy,
                Loss = logLoss,
                Stats = stats
            };
        }, cancellationToken);
    }

    private sealed class TextRow
    {
        public string Text { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    private sealed class PreparedSample
    {
        public string Input { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// Samples with blank input are dropped. The label falls back from the extractor's result, to
    /// the trimmed raw label, and then to "unknown". Example: if the extractor returns "" for "
    /// spam ", the label becomes "spam".
    /// </summary>
    private static PreparedSample[] PrepareSamples(TrainingSample[] samples, Func<string, string> labelExtractor)
    {
        var prepared = new List<PreparedSample>();
        foreach (var sample in samples)
        {
            if (string.IsNullOrWhiteSpace(sample.Input))
            {
                continue;
            }
            var label = labelExtractor(sample.Label);
            if (string.IsNullOrWhiteSpace(label))
            {
                label = sample.Label?.Trim() ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(label))
            {
                label = "unknown";
            }
            prepared.Add(new PreparedSample
            {
                Input = sample.Input.Trim(),
                Label = label
            });
        }
        return prepared.ToArray();
    }

    /// <summary>
    /// Example: labels a, a, b, c, d give a total of 5 and a major ratio of 0.4, with a at 0.4 and
    /// two others at 0.2 in the top three. With fewer than three labels, the remaining slots stay
    /// null and 0. With no samples, MajorLabel becomes "unknown", because the default pair has a
    /// null key.
    /// </summary>
    private static LabelStats BuildLabelStats(PreparedSample[] samples)
    {
        var labelCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var sample in samples)
        {
            // The dictionary key keeps the casing of the first label seen, and later variants in
            // other cases add to that count.
            labelCounts[sample.Label] = labelCounts.TryGetValue(sample.Label, out var c) ? c + 1 : 1;
        }

        var total = samples.Length;
        var maxCount = labelCounts.Count > 0 ? labelCounts.Values.Max() : 0;
        var majorRatio = total > 0 ? (float)maxCount / total : 0f;

        var topRatios = new float[3];
        var topLabels = new string[3];
        if (total > 0)
        {
            var ordered = labelCounts.OrderByDescending(kv => kv.Value).Take(3).ToArray();
            for (var i = 0; i < ordered.Length; i++)
            {
                topLabels[i] = ordered[i].Key;
                topRatios[i] = (float)ordered[i].Value / total;
            }
        }

        return new LabelStats
        {
            TotalSamples = total,
            LabelCounts = labelCounts,
            MajorLabel = labelCounts.OrderByDescending(kv => kv.Value).FirstOrDefault().Key ?? "unknown",
            MajorLabelRatio = majorRatio,
            EstimatedAccuracy = majorRatio,
            TopRatios = topRatios,
            TopLabels = topLabels
        };
    }

    private static async Task<string> SaveLegacyStatsModelAsync(
        string outputDir,
        string modelBaseName,
        LabelStats stats,
        CancellationToken cancellationToken)
    {
        // Three known base names map to fixed file names, and routing_decision gets no _stats
        // suffix. Any other name becomes the base name plus _stats.json.
        var statsPath = Path.Combine(outputDir, modelBaseName switch
        {
            "routing_decision" => "routing_decision.json",
            "text_classification" => "text_classification_stats.json",
            "sentiment_analysis" => "sentiment_analysis_stats.json",
            _ => modelBaseName + "_stats.json"
        });

        var payload = new
        {
            modelType = modelBaseName,
            trainedAt = DateTime.UtcNow,
            labelCounts = stats.LabelCounts,
            majorLabel = stats.MajorLabel,
            majorLabelRatio = stats.MajorLabelRatio,
            topRatios = stats.TopRatios,
            topLabels = stats.TopLabels
        };

        await File.WriteAllTextAsync(statsPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        return statsPath;
    }

    /// <summary>
    /// Unlike the legacy statistics file, this adds the output format and the estimated accuracy,
    /// which on this path is the measured MacroAccuracy.
    /// </summary>
    private static async Task<string> SaveMetadataAsync(
        string outputDir,
        string modelBaseName,
        LabelStats stats,
        string format,
        CancellationToken cancellationToken)
    {
        var metadataPath = Path.Combine(outputDir, modelBaseName + "_metadata.json");
        var metadata = new
        {
            modelType = modelBaseName,
            format,
            trainedAt = DateTime.UtcNow,
            labelCounts = stats.LabelCounts,
            majorLabel = stats.MajorLabel,
            majorLabelRatio = stats.MajorLabelRatio,
            topRatios = stats.TopRatios,
            topLabels = stats.TopLabels,
            estimatedAccuracy = stats.EstimatedAccuracy
        };
        await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        return metadataPath;
    }
}

/// <summary>
/// On the statistics-only path, ModelFilePath and MetadataFilePath point to the same JSON file.
/// </summary>
public class MlNetTrainingResult
{
    public bool Success { get; set; }
    public bool UsedMlNet { get; set; }
    public string ModelFilePath { get; set; } = string.Empty;
    public string MetadataFilePath { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public float Accuracy { get; set; }
    public float Loss { get; set; }
    public LabelStats Stats { get; set; } = new();
}
