/*
 * Builds, saves and loads a list of user inputs whose feedback was negative, stored as a JSON
 * string array next to the model file. BuildFromFeedback and IsBlocked both pass inputs through
 * NormalizeInput, so saved entries and lookups compare as trimmed text, ignoring case. SaveAsync
 * writes into a model directory, and LoadFromModelPath reads from the directory that contains a
 * model file path.
 */
using System.Text.Json;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 最新 👎 负样本黑名单（与 OnnxTdtRoutingInferenceService 加载路径一致）。
/// </summary>
public static class RoutingNegativeInputStore
{
    public const string FileName = "routing_negative_inputs.json";

    /// <summary>
    /// Keeps only incorrect rows, trims their input, drops blanks and removes duplicates that
    /// differ only in case, so " Foo" and "foo " give one entry.
    /// </summary>
    public static string[] BuildFromFeedback(RoutingFeedbackData[] dedupedByInput)
    {
        return dedupedByInput
            .Where(f => !f.IsCorrect)
            .Select(f => NormalizeInput(f.UserInput))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static bool IsBlocked(string userInput, IReadOnlyCollection<string> negativeInputs)
    {
        if (negativeInputs.Count == 0 || string.IsNullOrWhiteSpace(userInput))
        {
            return false;
        }

        var key = NormalizeInput(userInput);
        // Enumerable.Contains with a comparer scans the whole collection and matches the trimmed
        // key while ignoring case.
        return negativeInputs.Contains(key, StringComparer.OrdinalIgnoreCase);
    }

    public static async Task SaveAsync(string modelDirectory, string[] negativeInputs, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(modelDirectory);
        var filePath = Path.Combine(modelDirectory, FileName);
        var json = JsonSerializer.Serialize(negativeInputs, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(filePath, json, cancellationToken);
    }

    /// <summary>
    /// A missing path, directory or file, an unreadable file, invalid JSON or a literal JSON null
    /// each give an empty list instead of an error.
    /// </summary>
    public static string[] LoadFromModelPath(string modelFilePath)
    {
        if (string.IsNullOrWhiteSpace(modelFilePath))
        {
            return [];
        }

        var dir = Path.GetDirectoryName(modelFilePath);
        if (string.IsNullOrEmpty(dir))
        {
            return [];
        }

        var path = Path.Combine(dir, FileName);
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<string[]>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public static string NormalizeInput(string input)
        => string.IsNullOrWhiteSpace(input) ? string.Empty : input.Trim();
}
