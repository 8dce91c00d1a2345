using System.Text.Json.Nodes;

namespace Sydario.Knowledge.Models;

/// <summary>
/// Tags and the embedding pipeline state kept in a document's metadata JSON
/// ("tags": [...], "pipeline": "embed_pending" | "embed_ready" | "embed_failed").
/// </summary>
public static class KnowledgeTags
{
    /// <summary>The tags of the metadata; empty for missing or bad JSON.</summary>
    public static IReadOnlyList<string> ReadTags(string? metadataJson)
    {
        if (ParseObject(metadataJson)["tags"] is not JsonArray arr) return Array.Empty<string>();
        return arr.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!)
            .ToList();
    }

    public static string FormatDisplay(IReadOnlyList<string>? tags) =>
        tags is { Count: > 0 } ? string.Join("、", tags) : "";

    /// <summary>Replaces the tags: trimmed, blanks dropped, de-duplicated ignoring case, sorted.</summary>
    public static string MergeTags(string? metadataJson, IEnumerable<string> tags)
    {
        var clean = tags
            .Select(t => string.Join(' ', (t ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var obj = ParseObject(metadataJson);
        obj["tags"] = new JsonArray(clean.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray());
        return obj.ToJsonString();
    }

    public static string MergeEmbedStatus(string? metadataJson, string status)
    {
        var obj = ParseObject(metadataJson);
        obj["pipeline"] = status;
        return obj.ToJsonString();
    }

    /// <summary>The metadata as an object; a new empty one for null, bad or non-object JSON.</summary>
    internal static JsonObject ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JsonObject();
        try { return JsonNode.Parse(json) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }
}
