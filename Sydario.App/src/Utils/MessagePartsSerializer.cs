using System.Text.Json;
using System.Text.Json.Serialization;
using Sydario.App.Models;

namespace Sydario.App.Utils;

/// <summary>
/// Message parts in conversation metadata (key <c>message_parts</c>, snake_case JSON) and the
/// referenced files a user message carries (key <c>referenced_files</c>, the files_json of
/// <see cref="Sydario.App.Services.ReferencedFileSealHelper.ToFilesJson"/>).
/// </summary>
public static class MessagePartsSerializer
{
    public const string MetadataKey = "message_parts";
    public const string ReferencedFilesKey = "referenced_files";

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    /// <summary>The parts as a JSON array, in send order.</summary>
    public static string Serialize(IReadOnlyList<MessagePartDto> parts) =>
        JsonSerializer.Serialize(parts.OrderBy(p => p.Order).ToList(), Options);

    /// <summary>Puts the parts under <c>message_parts</c>, as JSON so the stored metadata keeps this shape.</summary>
    public static void WriteToMetadata(IDictionary<string, object?> metadata, IReadOnlyList<MessagePartDto> parts)
    {
        metadata[MetadataKey] = JsonSerializer.SerializeToElement(parts.OrderBy(p => p.Order).ToList(), Options);
    }

    /// <summary>Reads <c>message_parts</c> from a message's metadata JSON; false (and no parts) when absent or unreadable.</summary>
    public static bool TryParse(string? metadataJson, out IReadOnlyList<MessagePartDto> parts)
    {
        parts = Array.Empty<MessagePartDto>();
        if (string.IsNullOrWhiteSpace(metadataJson))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            if (!doc.RootElement.TryGetProperty(MetadataKey, out var el))
                return false;
            if (el.ValueKind != JsonValueKind.Array)
                return false;
            var list = el.Deserialize<List<MessagePartDto>>(Options);
            if (list is null || list.Count == 0)
                return false;
            parts = list.OrderBy(p => p.Order).ToList();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>The files under <c>referenced_files</c> (a files_json string or array); none when absent or unreadable.</summary>
    public static IReadOnlyList<ReferencedFileAttachmentDto> TryParseReferencedFilesFromMetadata(string? metadataJson)
    {
        var result = new List<ReferencedFileAttachmentDto>();
        if (string.IsNullOrWhiteSpace(metadataJson))
            return result;
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            if (!doc.RootElement.TryGetProperty(ReferencedFilesKey, out var el))
                return result;
            using var inner = el.ValueKind == JsonValueKind.String ? JsonDocument.Parse(el.GetString() ?? "[]") : null;
            var array = inner?.RootElement ?? el;
            if (array.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                var path = GetString(item, "path");
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                var name = GetString(item, "filename");
                if (string.IsNullOrWhiteSpace(name))
                    name = Path.GetFileName(path);
                result.Add(new ReferencedFileAttachmentDto
                {
                    Id = Guid.TryParse(GetString(item, "attachment_id"), out var id) ? id : Guid.NewGuid(),
                    FilePath = path,
                    FileName = name,
                    Extension = Path.GetExtension(name).ToLowerInvariant()
                });
            }
        }
        catch (JsonException)
        {
            // Unreadable metadata shows no attachments.
        }
        return result;
    }

    private static string GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;
}
