/*
 * Loads seed exemplars from a JSON resource embedded in this assembly; IntentVectorMatcher calls
 * it when seeding the skill index.
 */
using System.Reflection;
using System.Text.Json;

namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>内置种子语料。</summary>
public static class IntentExemplarCatalog
{
    public static IReadOnlyList<IntentExemplar> Load()
    {
        var asm = typeof(IntentExemplarCatalog).Assembly;
        // The first resource name ending with this suffix, ignoring case, wins; if there is no
        // such resource or no stream, an empty list is returned.
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("intent-exemplars.json", StringComparison.OrdinalIgnoreCase));
        if (resourceName == null) return Array.Empty<IntentExemplar>();

        using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream == null) return Array.Empty<IntentExemplar>();

        var rows = JsonSerializer.Deserialize<List<Row>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new List<Row>();
        // Rows lacking Kind or Text are dropped, and a missing Role becomes an empty string.
        return rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Kind) && !string.IsNullOrWhiteSpace(r.Text))
            .Select(r => new IntentExemplar(r.Kind!.Trim(), r.Text!.Trim(), r.Role?.Trim() ?? ""))
            .ToArray();
    }

    private sealed class Row
    {
        public string? Kind { get; set; }
        public string? Text { get; set; }
        public string? Role { get; set; }
    }
}
