namespace WslContainerd.Milvus.Models;

/// <summary>
/// 向量搜索结果（Score 越大越相似）
/// </summary>
public class VectorSearchResult
{
    /// <summary>主键 id（无从得知时为 0）</summary>
    public long Id { get; set; }

    /// <summary>相似度分数</summary>
    public float Score { get; set; }

    /// <summary>向量（未取回时为空）</summary>
    public float[] Vector { get; set; } = Array.Empty<float>();

    /// <summary>元数据：memory_id、text</summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}
