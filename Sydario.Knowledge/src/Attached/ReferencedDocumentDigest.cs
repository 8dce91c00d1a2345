/*
 * Describes the structured digest of one attached file (its summary, table of contents, key
 * points, relevance to the query and supporting chunk IDs) and the shape of each TOC entry.
 */
namespace Sydario.Knowledge.Attached;

/// <summary>
/// 侧任务返回的附带文件结构化摘要（与首次附带时一致，供每次引用复用）。
/// </summary>
public sealed class ReferencedDocumentDigest
{
    public Guid SessionDocumentId { get; init; }
    public string FileName { get; init; } = "";
    public string Summary { get; init; } = "";
    public List<ReferencedDocumentTocEntry> Toc { get; init; } = new();
    public List<string> KeyPoints { get; init; } = new();
    public string QueryRelevance { get; init; } = "";
    public List<Guid> EvidenceChunkIds { get; init; } = new();
    /// <summary>
    /// Defaults to the same name that DefaultReferencedDocumentPromptProfiles.Profile returns.
    /// </summary>
    public string PromptProfile { get; init; } = "default";
}

public sealed class ReferencedDocumentTocEntry
{
    public string Title { get; init; } = "";
    public int? Page { get; init; }
    public string? ChunkHint { get; init; }
}
