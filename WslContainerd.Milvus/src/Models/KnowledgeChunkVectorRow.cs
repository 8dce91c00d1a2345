namespace WslContainerd.Milvus.Models;

/// <summary>
/// 知识块向量写入行
/// </summary>
public class KnowledgeChunkVectorRow
{
    public string ChunkId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string DocumentId { get; set; } = string.Empty;
    public string? EmbeddingModel { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public float[] Vector { get; set; } = Array.Empty<float>();
}
