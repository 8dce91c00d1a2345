namespace Sydario.Knowledge.Models;

/// <summary>One row of kb_documents: an imported file, its sealed blob and its state.</summary>
public sealed class KnowledgeDocument
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = "";
    public string OriginalFilename { get; set; } = "";
    public string StoredFilename { get; set; } = "";
    public string StoredPath { get; set; } = "";
    /// <summary>Lower-case hex SHA-256 of the original bytes.</summary>
    public string ContentSha256 { get; set; } = "";
    public long ByteSize { get; set; }
    /// <summary>Lower-case, with the leading dot (".docx").</summary>
    public string Extension { get; set; } = "";
    public string ContentType { get; set; } = "";
    /// <summary>One of <see cref="KnowledgeDocumentStatus"/>.</summary>
    public string Status { get; set; } = KnowledgeDocumentStatus.Pending;
    public bool TrainingEligible { get; set; }
    public Guid? ReplacesDocumentId { get; set; }
    public double? SimilarityScore { get; set; }
    public Guid? ConflictPeerDocumentId { get; set; }
    public int ChunkCount { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>JSON object text (tags, routing terms, pipeline state, warnings).</summary>
    public string? MetadataJson { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastIndexedAt { get; set; }
    public Guid? VersionGroupId { get; set; }
    public bool Superseded { get; set; }
}
