/*
 * Builds, scores, saves and loads two lookup tables derived from training samples, stored beside
 * the model file. One maps a classifier label to the distinct routing-output JSON exemplars seen
 * for it. The other maps a trimmed training input to its classifier label. Both builders skip
 * samples that DynamicFactSampleFilter excludes and use its templatized label when one is
 * produced. At inference time, MatchInputLabel finds a label for a user input, and
 * SelectBestExemplarJson picks the exemplar under that label that best overlaps the input. Keys
 * compare case-insensitively throughout.
 */
using System.Text.Json;
using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// Maps top next_action labels from a routing classifier to representative RoutingOutputJson exemplars.
/// Persisted in the model directory beside the model file.
/// </summary>
public static class RoutingLabelExemplarStore
{
    public const string ExemplarFileName = "routing_decision_exemplars.json";
    public const string InputLabelIndexFileName = "routing_input_labels.json";

    /// <summary>
    /// Buckets keep exemplars in first-seen sample order. Duplicates are detected with exact,
    /// case-sensitive string equality.
    /// </summary>
    public static Dictionary<string, List<string>> BuildMultiFromSamples(
        TrainingSample[] samples,
        Func<string, string> labelExtractor)
    {
        var exemplars = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var sample in samples)
        {
            if (string.IsNullOrWhiteSpace(sample.Label))
                continue;
            if (DynamicFactSampleFilter.ShouldExcludeFromReflexExemplars(sample.Input, sample.Label))
                continue;

            var label = sample.Label;
            if (DynamicFactSampleFilter.TryTemplatizeRoutingLabel(sample.Input, sample.Label, out var templatized))
                label = templatized;

            // When the extractor yields a blank label, the whole trimmed label text becomes the
            // key.
            var classifierLabel = labelExtractor(label);
            if (string.IsNullOrWhiteSpace(classifierLabel))
                classifierLabel = label.Trim();

            if (!exemplars.TryGetValue(classifierLabel, out var bucket))
            {
                bucket = new List<string>();
                exemplars[classifierLabel] = bucket;
            }

            if (!bucket.Contains(label))
                bucket.Add(label);
        }

        return exemplars;
    }

    public static Dictionary<string, string> BuildFromSamples(
        TrainingSample[] samples,
        Func<string, string> labelExtractor)
    {
        var multi = BuildMultiFromSamples(samples, labelExtractor);
        // Every bucket holds at least one exemplar, so index 0 always exists. This keeps only the
        // first-seen exemplar per label.
        return multi.ToDictionary(kv => kv.Key, kv => kv.Value[0], StringComparer.OrdinalIgnoreCase);
    }

    public static string? SelectBestExemplarJson(
        string label,
        string? userInput,
        IReadOnlyDictionary<string, List<string>> multiExemplars)
    {
        if (!multiExemplars.TryGetValue(label, out var candidates) || candidates.Count == 0)
            return null;

        // With one candidate, or a blank input, no scoring is done and the first exemplar is
        // returned.
        if (candidates.Count == 1)
            return candidates[0];

        var normalized = NormalizeInput(userInput);
        if (string.IsNullOrWhiteSpace(normalized))
            return candidates[0];

        string? best = null;
        // Starting at −1 means the first candidate always takes the lead. Ties keep the earlier
        // candidate because the comparison is strict.
        var bestScore = -1;
        foreach (var candidate in candidates)
        {
            var score = ScoreExemplarAgainstInput(candidate, normalized);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best ?? candidates[0];
    }

    /// <summary>
    /// For input "weather" (7 characters), an exemplar whose direct_answer contains it scores 14
    /// for the whole-JSON match plus 7 for direct_answer, giving 21. Matching text is checked
    /// against the raw JSON, so escaped characters may not match.
    /// </summary>
    private static int ScoreExemplarAgainstInput(string exemplarJson, string normalizedInput)
    {
        var score = 0;
        if (exemplarJson.Contains(normalizedInput, StringComparison.OrdinalIgnoreCase))
            score += normalizedInput.Length * 2;

        try
        {
            using var doc = JsonDocument.Parse(exemplarJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("direct_answer", out var answer)
                && answer.ValueKind == JsonValueKind.String
                && answer.GetString()?.Contains(normalizedInput, StringComparison.OrdinalIgnoreCase) == true)
            {
                score += normalizedInput.Length;
            }

            // Each tool call whose params contain the input adds the input length again. A parse
            // or access failure keeps whatever score was reached before it.
            if (root.TryGetProperty("tool_calls", out var toolCalls) && toolCalls.ValueKind == JsonValueKind.Array)
            {
                foreach (var tool in toolCalls.EnumerateArray())
                {
                    if (tool.TryGetProperty("params", out var paramsEl)
                        && paramsEl.GetRawText().Contains(normalizedInput, StringComparison.OrdinalIgnoreCase))
                    {
                        score += normalizedInput.Length;
                    }
                }
            }
        }
        catch
        {
            // Ignore malformed exemplar JSON.
        }

        return score;
    }

    /// <summary>
    /// Later samples overwrite earlier ones with the same trimmed input. Unlike
    /// BuildMultiFromSamples, there is no fallback when the extractor returns a blank label.
    /// </summary>
    public static Dictionary<string, string> BuildInputLabelIndexFromSamples(
        TrainingSample[] samples,
        Func<string, string> labelExtractor)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sample in samples)
        {
            var input = NormalizeInput(sample.Input);
            if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(sample.Label))
                continue;
            if (DynamicFactSampleFilter.ShouldExcludeFromReflexExemplars(sample.Input, sample.Label))
                continue;

            var label = sample.Label;
            if (DynamicFactSampleFilter.TryTemplatizeRoutingLabel(sample.Input, sample.Label, out var templatized))
                label = templatized;

            var classifierLabel = labelExtractor(label);
            if (!string.IsNullOrWhiteSpace(classifierLabel))
                index[input] = classifierLabel;
        }

        return index;
    }

    public static string? MatchInputLabel(
        string? userInput,
        IReadOnlyDictionary<string, string> inputLabelIndex)
    {
        if (inputLabelIndex.Count == 0 || string.IsNullOrWhiteSpace(userInput))
            return null;

        var normalized = NormalizeInput(userInput);
        if (inputLabelIndex.TryGetValue(normalized, out var exact))
            return exact;

        string? best = null;
        var bestLen = 0;
        foreach (var (trainingInput, label) in inputLabelIndex)
        {
            // The longest containing or contained training input wins. With entries "weather" and
            // "weather today", the input "weath" is contained in both, so the label of "weather
            // today" is returned.
            if (normalized.Contains(trainingInput, StringComparison.OrdinalIgnoreCase)
                || trainingInput.Contains(normalized, StringComparison.OrdinalIgnoreCase))
            {
                if (trainingInput.Length > bestLen)
                {
                    bestLen = trainingInput.Length;
                    best = label;
                }
            }
        }

        return best;
    }

    public static async Task SaveAsync(
        string modelDirectory,
        Dictionary<string, List<string>> exemplars,
        CancellationToken cancellationToken = default)
    {
        // An empty table writes nothing and leaves any existing file in place.
        if (exemplars.Count == 0)
            return;

        Directory.CreateDirectory(modelDirectory);
        var path = Path.Combine(modelDirectory, ExemplarFileName);
        var json = JsonSerializer.Serialize(exemplars, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, cancellationToken);
    }

    public static async Task SaveInputLabelIndexAsync(
        string modelDirectory,
        Dictionary<string, string> inputLabelIndex,
        CancellationToken cancellationToken = default)
    {
        if (inputLabelIndex.Count == 0)
            return;

        Directory.CreateDirectory(modelDirectory);
        var path = Path.Combine(modelDirectory, InputLabelIndexFileName);
        var json = JsonSerializer.Serialize(inputLabelIndex, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, cancellationToken);
    }

    public static Dictionary<string, string> LoadInputLabelIndexFromModelPath(string? modelFilePath)
    {
        if (string.IsNullOrWhiteSpace(modelFilePath))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Both tables are read from the model file's own directory, not from the path itself.
        var directory = Path.GetDirectoryName(modelFilePath);
        if (string.IsNullOrEmpty(directory))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var path = Path.Combine(directory, InputLabelIndexFileName);
        if (!File.Exists(path))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var json = File.ReadAllText(path);
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // The deserialized dictionary is rebuilt with a case-insensitive comparer so that
            // lookups match how the index was built.
            return dict != null
                ? new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static Dictionary<string, List<string>> LoadFromModelPath(string? modelFilePath)
    {
        if (string.IsNullOrWhiteSpace(modelFilePath))
            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        var directory = Path.GetDirectoryName(modelFilePath);
        if (string.IsNullOrEmpty(directory))
            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        var path = Path.Combine(directory, ExemplarFileName);
        if (!File.Exists(path))
            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Both a single string and an array of strings are accepted per label. Non-string
            // items are dropped, labels with no strings left are omitted, and any read or parse
            // failure yields an empty table.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    dict[prop.Name] = new List<string> { prop.Value.GetString() ?? string.Empty };
                }
                else if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    var bucket = new List<string>();
                    foreach (var item in prop.Value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String)
                            bucket.Add(item.GetString() ?? string.Empty);
                    }

                    if (bucket.Count > 0)
                        dict[prop.Name] = bucket;
                }
            }

            return dict;
        }
        catch
        {
            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static string NormalizeInput(string? input)
    {
        // Only surrounding whitespace is removed; case is left alone because comparisons ignore
        // it.
        return string.IsNullOrWhiteSpace(input) ? string.Empty : input.Trim();
    }
}
