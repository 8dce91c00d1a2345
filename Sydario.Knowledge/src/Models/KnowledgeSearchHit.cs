namespace Sydario.Knowledge.Models;

/// <summary>A chunk found by a search, with the score it ranks by.</summary>
public sealed class KnowledgeSearchHit
{
    public Guid DocumentId { get; set; }
    public Guid ChunkId { get; set; }
    public string OriginalFilename { get; set; } = "";
    public string Extension { get; set; } = "";
    public int ChunkIndex { get; set; }
    public string Content { get; set; } = "";
    public double Score { get; set; }
    public string? LocatorJson { get; set; }
    /// <summary>Page number read from the locator; null when it carries none.</summary>
    public int? Page { get; set; }
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
}
