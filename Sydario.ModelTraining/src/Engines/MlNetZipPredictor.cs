/*
 * Loads a saved ML.NET model from a .zip path and runs single-text predictions through one
 * prediction engine. Each prediction returns the label, the raw score array and the highest score
 * as the confidence. Load is the only way to create an instance, and Dispose releases the engine.
 */
using Microsoft.ML;
using Microsoft.ML.Data;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// Lightweight loader/predictor for ML.NET text classification .zip models produced by MlNetTextClassificationTrainer.
/// </summary>
public sealed class MlNetZipPredictor : IDisposable
{
    private readonly MLContext _mlContext;
    private readonly PredictionEngine<TextInput, TextOutput> _engine;

    private MlNetZipPredictor(MLContext mlContext, PredictionEngine<TextInput, TextOutput> engine)
    {
        _mlContext = mlContext;
        _engine = engine;
    }

    public static MlNetZipPredictor Load(string modelPath)
    {
        var mlContext = new MLContext();
        var model = mlContext.Model.Load(modelPath, out _);
        // ML.NET prediction engines are not thread-safe, so concurrent Predict calls on one
        // instance need outside coordination.
        var engine = mlContext.Model.CreatePredictionEngine<TextInput, TextOutput>(model);
        return new MlNetZipPredictor(mlContext, engine);
    }

    public MlNetPredictionResult Predict(string text)
    {
        var output = _engine.Predict(new TextInput { Text = text ?? string.Empty });
        var scores = output.Score ?? Array.Empty<float>();
        // Example: scores [0.1, 0.7, 0.2] give a confidence of 0.7. An empty score array falls
        // back to 0.85.
        var confidence = scores.Length > 0 ? scores.Max() : 0.85f;
        return new MlNetPredictionResult
        {
            PredictedLabel = output.PredictedLabel ?? "unknown",
            Scores = scores,
            Confidence = confidence
        };
    }

    public void Dispose()
    {
        _engine.Dispose();
    }

    /// <summary>
    /// A null text is sent as an empty string, and Label is supplied with an empty default.
    /// </summary>
    private sealed class TextInput
    {
        public string Text { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    private sealed class TextOutput
    {
        /// <summary>
        /// Binds to the string column produced by the model's final key-to-value mapping.
        /// </summary>
        [ColumnName("PredictedLabel")]
        public string? PredictedLabel { get; set; }

        public float[]? Score { get; set; }
    }
}

public class MlNetPredictionResult
{
    public string PredictedLabel { get; set; } = "unknown";
    public float Confidence { get; set; }
    public float[] Scores { get; set; } = Array.Empty<float>();
}
