/*
 * Models a file attached to one conversation: its identity, owner and session, stored paths,
 * content hash, extracted chunks and an optional digest.
 */
namespace Sydario.Knowledge.Attached;

/// <summary>
/// 临时附带文件：仅挂当前对话，不入正式 RAG。
/// </summary>
public sealed class SessionAttachedDocument
{
    public Guid DocumentId { get; init; }
    public string UserId { get; init; } = "";
    public string SessionId { get; init; } = "";
    public string FileName { get; init; } = "";
    public string SealedPath { get; init; } = "";
    public string OriginPath { get; init; } = "";
    public string Extension { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public string SourceKind { get; init; } = "attached_file";
    /// <summary>
    /// This is the only settable member, so a digest can be attached after the document is built.
    /// </summary>
    public ReferencedDocumentDigest? Digest { get; set; }

    public List<SessionAttachedChunk> Chunks { get; init; } = new();
}

public sealed class SessionAttachedChunk
{
    public Guid ChunkId { get; init; }
    public Guid DocumentId { get; init; }
    public int ChunkIndex { get; init; }
    public int? Page { get; init; }
    public string Content { get; init; } = "";
    /// <summary>
    /// Defaults to an empty JSON object.
    /// </summary>
    public string LocatorJson { get; init; } = "{}";
}
