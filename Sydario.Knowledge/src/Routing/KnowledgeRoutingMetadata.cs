using System.Text.Json.Nodes;
using Sydario.Knowledge.Models;

namespace Sydario.Knowledge.Routing;

/// <summary>
/// Routing terms kept in a document's metadata JSON under
/// "routing": {"titleStem": "...", "aliases": [...], "keywords": [...]}.
/// </summary>
public static class KnowledgeRoutingMetadata
{
    /// <summary>The stored terms, or null when the metadata holds none; a blank stem is taken from the filename.</summary>
    public static KnowledgeRoutingTerms? TryRead(string? metadataJson, string originalFilename)
    {
        if (KnowledgeTags.ParseObject(metadataJson)["routing"] is not JsonObject routing) return null;
        var stem = ReadString(routing["titleStem"]);
        return new KnowledgeRoutingTerms
        {
            TitleStem = string.IsNullOrWhiteSpace(stem) ? KnowledgeTermExtractor.Stem(originalFilename) : stem,
            Aliases = ReadList(routing["aliases"]),
            Keywords = ReadList(routing["keywords"])
        };
    }

    /// <summary>Writes the terms into the metadata, keeping its other keys.</summary>
    public static string MergeIntoMetadataJson(string? metadataJson, KnowledgeRoutingTerms terms)
    {
        var obj = KnowledgeTags.ParseObject(metadataJson);
        obj["routing"] = new JsonObject
        {
            ["titleStem"] = terms.TitleStem,
            ["aliases"] = ToArray(terms.Aliases),
            ["keywords"] = ToArray(terms.Keywords)
        };
        return obj.ToJsonString();
    }

    private static string ReadString(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static IReadOnlyList<string> ReadList(JsonNode? node) =>
        node is JsonArray arr ? arr.Select(ReadString).Where(s => s.Length > 0).ToList() : Array.Empty<string>();

    private static JsonArray ToArray(IEnumerable<string> items) =>
        new(items.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());
}
