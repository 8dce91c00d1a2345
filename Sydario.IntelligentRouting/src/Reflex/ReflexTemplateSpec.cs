/*
 * Parses a reflex template from exemplar JSON. It requires a non-empty "direct_answer" string and
 * accepts an optional "tool_calls" array, then infers the template kind from those parts. Any
 * parse or deserialization error makes parsing fail and leaves the spec null.
 */
using System.Text.Json;
using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Reflex;

public sealed class ReflexTemplateSpec
{
    public ReflexTemplateKind Kind { get; init; }
    public IReadOnlyList<ToolCallRequest> ToolCalls { get; init; } = Array.Empty<ToolCallRequest>();
    public required string DirectAnswerTemplate { get; init; }

    /// <summary>
    /// True when the template holds any '{' character, not only well-formed slot markers.
    /// </summary>
    public bool UsesSlotMarkers => DirectAnswerTemplate.Contains('{', StringComparison.Ordinal);

    public static bool TryParseFromExemplarJson(string exemplarJson, out ReflexTemplateSpec? spec)
    {
        spec = null;
        if (string.IsNullOrWhiteSpace(exemplarJson))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(exemplarJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("direct_answer", out var da) || da.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var template = da.GetString()?.Trim() ?? string.Empty;
            if (template.Length == 0)
            {
                return false;
            }

            List<ToolCallRequest>? tools = null;
            if (root.TryGetProperty("tool_calls", out var tc) && tc.ValueKind == JsonValueKind.Array)
            {
                // Default serializer options apply, so matching follows ToolCallRequest's own
                // attributes or its case-sensitive property names.
                tools = JsonSerializer.Deserialize<List<ToolCallRequest>>(tc.GetRawText());
            }

            var inferred = InferKindFromTemplate(template, tools);
            spec = new ReflexTemplateSpec
            {
                Kind = inferred,
                DirectAnswerTemplate = template,
                ToolCalls = tools ?? new List<ToolCallRequest>()
            };

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks run in order. A date_resolve tool call in any letter case, or a "{resolved_" slot in
    /// the template, means RelativeDate; everything else, including a template with no tools at
    /// all, is Clock.
    /// </summary>
    private static ReflexTemplateKind InferKindFromTemplate(
        string template,
        IReadOnlyList<ToolCallRequest>? toolCalls)
    {
        if (toolCalls != null &&
            toolCalls.Any(t => string.Equals(t.Tool, "date_resolve", StringComparison.OrdinalIgnoreCase)))
        {
            return ReflexTemplateKind.RelativeDate;
        }

        if (template.Contains("{resolved_", StringComparison.Ordinal))
        {
            return ReflexTemplateKind.RelativeDate;
        }

        return ReflexTemplateKind.Clock;
    }
}
