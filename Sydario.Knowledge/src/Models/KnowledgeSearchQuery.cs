namespace Sydario.Knowledge.Models;

/// <summary>A search over one user's ready documents.</summary>
public sealed class KnowledgeSearchQuery
{
    public string UserId { get; set; } = "";
    /// <summary>The question or keywords; also embedded for the vector search.</summary>
    public string? Query { get; set; }
    public string? FilenameKeyword { get; set; }
    public Guid? DocumentId { get; set; }
    /// <summary>Takes priority over <see cref="DocumentId"/> when not empty.</summary>
    public IReadOnlyList<Guid>? DocumentIds { get; set; }
    /// <summary>Any-of tag filter.</summary>
    public IReadOnlyList<string>? Tags { get; set; }
    public DateTime? ImportedAfter { get; set; }
    /// <summary>0 or less means 8; clamped to 1..20.</summary>
    public int MaxCount { get; set; } = 8;
}
