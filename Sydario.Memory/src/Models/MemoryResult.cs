using System.Text.Json.Serialization;

namespace Sydario.Memory.Models;

/// <summary>
/// 记忆查询结果
/// </summary>
public class MemoryResult
{
    /// <summary>
    /// 记忆项
    /// </summary>
    [JsonPropertyName("memory")]
    [JsonPropertyOrder(1)]
    public MemoryItem Memory { get; set; } = new();

    /// <summary>
    /// 相似度分数（0-1之间）
    /// </summary>
    [JsonPropertyName("score")]
    [JsonPropertyOrder(2)]
    public float Score { get; set; }

    /// <summary>
    /// 相关性分数
    /// </summary>
    [JsonPropertyName("relevance")]
    [JsonPropertyOrder(3)]
    public MemoryRelevance Relevance { get; set; } = new();

    /// <summary>
    /// 查询高亮内容
    /// </summary>
    [JsonPropertyName("highlight")]
    [JsonPropertyOrder(4)]
    public string? Highlight { get; set; }
}

/// <summary>
/// 记忆相关性信息
/// </summary>
public class MemoryRelevance
{
    /// <summary>
    /// 语义相似度
    /// </summary>
    [JsonPropertyName("semanticSimilarity")]
    [JsonPropertyOrder(1)]
    public float SemanticSimilarity { get; set; }

    /// <summary>
    /// 时间相关性
    /// </summary>
    [JsonPropertyName("temporalRelevance")]
    [JsonPropertyOrder(2)]
    public float TemporalRelevance { get; set; }

    /// <summary>
    /// 关键词匹配度
    /// </summary>
    [JsonPropertyName("keywordMatch")]
    [JsonPropertyOrder(3)]
    public float KeywordMatch { get; set; }

    /// <summary>
    /// 重要性权重
    /// </summary>
    [JsonPropertyName("importanceWeight")]
    [JsonPropertyOrder(4)]
    public float ImportanceWeight { get; set; }

    /// <summary>
    /// 综合评分
    /// </summary>
    [JsonPropertyName("overallScore")]
    [JsonPropertyOrder(5)]
    public float OverallScore { get; set; }
}

/// <summary>
/// 记忆项的嵌入向量
/// </summary>
public class MemoryEmbedding
{
    /// <summary>
    /// 向量值
    /// </summary>
    [JsonPropertyName("embedding")]
    [JsonPropertyOrder(1)]
    public float[] Embedding { get; set; } = Array.Empty<float>();

    /// <summary>
    /// 使用的模型
    /// </summary>
    [JsonPropertyName("model")]
    [JsonPropertyOrder(2)]
    public string? Model { get; set; }

    /// <summary>
    /// 向量维度
    /// </summary>
    [JsonPropertyName("dimension")]
    [JsonPropertyOrder(3)]
    public int Dimension => Embedding.Length;
}
