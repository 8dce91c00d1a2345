using System;
using System.Collections.Generic;

namespace Sydario.Memory.Storage;

/// <summary>
/// 向量数据（用于存储和搜索）
/// </summary>
public class VectorData
{
    /// <summary>
    /// 对应的记忆ID
    /// </summary>
    public string MemoryId { get; set; } = string.Empty;

    /// <summary>
    /// 向量嵌入（稠密向量）
    /// </summary>
    public float[] Embedding { get; set; } = Array.Empty<float>();

    /// <summary>
    /// 元数据（用于过滤和标注）
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
}

/// <summary>
/// 向量搜索结果
/// 包装向量搜索返回的结果
/// </summary>
public class VectorSearchResult
{
    /// <summary>
    /// 对应的记忆ID
    /// </summary>
    public string MemoryId { get; set; } = string.Empty;

    /// <summary>
    /// 相似度分数
    /// </summary>
    public float SimilarityScore { get; set; }

    /// <summary>
    /// 元数据
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
}
