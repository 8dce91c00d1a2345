namespace Sydario.Knowledge.Models;

/// <summary>One row of the paged document list.</summary>
public sealed class KnowledgeDocumentListItem
{
    public Guid Id { get; set; }
    public string OriginalFilename { get; set; } = "";
    public string Extension { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string Status { get; set; } = "";
    public long ByteSize { get; set; }
    public DateTime CreatedAt { get; set; }
    public int ChunkCount { get; set; }
    public string? ErrorMessage { get; set; }
    public string? MetadataJson { get; set; }
    /// <summary>The document's tags joined for display (see <see cref="KnowledgeTags.FormatDisplay"/>).</summary>
    public string TagsDisplay { get; set; } = "";
}
