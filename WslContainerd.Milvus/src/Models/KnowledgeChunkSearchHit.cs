namespace WslContainerd.Milvus.Models;

/// <summary>
/// 知识块向量搜索命中（Distance 为 L2 距离，越小越近）
/// </summary>
public class KnowledgeChunkSearchHit
{
    public string ChunkId { get; set; } = string.Empty;
    public string DocumentId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// 0 means identical vectors; unlike a search Score, smaller is closer.
    /// </summary>
    public float Distance { get; set; }
}
