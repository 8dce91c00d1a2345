namespace Sydario.Knowledge.Models;

/// <summary>One row of kb_chunks: a piece of a document's text.</summary>
public sealed class KnowledgeChunk
{
    public Guid Id { get; set; }
    public Guid DocumentId { get; set; }
    public string UserId { get; set; } = "";
    public int ChunkIndex { get; set; }
    /// <summary>Where the chunk sits in the document, e.g. {"page":4} or {"start":0,"end":1200}.</summary>
    public string? LocatorJson { get; set; }
    public string Content { get; set; } = "";
    /// <summary>Lower-case hex SHA-256 of <see cref="Content"/>.</summary>
    public string ContentHash { get; set; } = "";
    public int TokenEstimate { get; set; }
    public string? EmbeddingModel { get; set; }
    public DateTime CreatedAt { get; set; }
}
