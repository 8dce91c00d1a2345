using System.Text;
using System.Text.Json;

namespace Sydario.Knowledge.Parsing;

/// <summary>JSON files flattened to one "path: value" line per leaf, so keys stay searchable beside their values.</summary>
public sealed class JsonTextExtractor : IDocumentTextExtractor
{
    public bool CanHandle(string extension) => string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase);

    public Task<ExtractionResult> ExtractAsync(string path, CancellationToken cancellationToken = default) =>
        ExtractAsync(path, null!, cancellationToken);

    public async Task<ExtractionResult> ExtractAsync(string path, DocumentExtractLimits limits, CancellationToken cancellationToken = default)
    {
        var text = await PlainTextExtractor.ReadTextAsync(path, cancellationToken).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            var sb = new StringBuilder();
            Flatten(doc.RootElement, "", sb);
            return ExtractionResult.Ok(sb.ToString());
        }
        catch (JsonException ex)
        {
            return ExtractionResult.Fail($"JSON 解析失败：{ex.Message}");
        }
    }

    private static void Flatten(JsonElement e, string path, StringBuilder sb)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject())
                    Flatten(p.Value, path.Length == 0 ? p.Name : $"{path}.{p.Name}", sb);
                break;
            case JsonValueKind.Array:
                var i = 0;
                foreach (var item in e.EnumerateArray())
                    Flatten(item, $"{path}[{i++}]", sb);
                break;
            default:
                var value = e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
                sb.AppendLine(path.Length == 0 ? value : $"{path}: {value}");
                break;
        }
    }
}
