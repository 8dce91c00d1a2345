using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Sydario.IntelligentRouting.Models; // 用于RequestCategory枚举

namespace Sydario.Memory.Models;

/// <summary>
/// 记忆项数据模型
/// </summary>
public class MemoryItem
{
    /// <summary>
    /// 记忆唯一标识符
    /// </summary>
    [JsonPropertyName("id")]
    [JsonPropertyOrder(1)]
    public string? Id { get; set; }

    /// <summary>
    /// 记忆类型
    /// </summary>
    [JsonPropertyName("type")]
    [JsonPropertyOrder(2)]
    public MemoryType Type { get; set; }

    /// <summary>
    /// 记忆内容
    /// </summary>
    [JsonPropertyName("content")]
    [JsonPropertyOrder(3)]
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// 记忆摘要（用于快速查询）
    /// </summary>
    [JsonPropertyName("summary")]
    [JsonPropertyOrder(4)]
    public string? Summary { get; set; }

    /// <summary>
    /// 元数据
    /// </summary>
    [JsonPropertyName("metadata")]
    [JsonPropertyOrder(5)]
    public Dictionary<string, object> Metadata { get; set; } = new();

    /// <summary>
    /// 创建时间
    /// </summary>
    [JsonPropertyName("createdAt")]
    [JsonPropertyOrder(6)]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 最后访问时间
    /// </summary>
    [JsonPropertyName("lastAccessedAt")]
    [JsonPropertyOrder(7)]
    public DateTime LastAccessedAt { get; set; }

    /// <summary>
    /// 记忆重要性
    /// </summary>
    [JsonPropertyName("importance")]
    [JsonPropertyOrder(8)]
    public MemoryImportance Importance { get; set; }

    /// <summary>
    /// 访问次数
    /// </summary>
    [JsonPropertyName("accessCount")]
    [JsonPropertyOrder(9)]
    public int AccessCount { get; set; }

    /// <summary>
    /// 标签列表
    /// </summary>
    [JsonPropertyName("tags")]
    [JsonPropertyOrder(10)]
    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// 过期时间（可选）
    /// </summary>
    [JsonPropertyName("expiresAt")]
    [JsonPropertyOrder(11)]
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// 所属用户ID
    /// </summary>
    [Required]
    [JsonPropertyName("userId")]
    [JsonPropertyOrder(12)]
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// 所属会话ID
    /// </summary>
    [JsonPropertyName("sessionId")]
    [JsonPropertyOrder(13)]
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// 记忆关系（与其他记忆的关系）
    /// </summary>
    [JsonPropertyName("relations")]
    [JsonPropertyOrder(14)]
    public List<MemoryRelation> Relations { get; set; } = new();

    /// <summary>
    /// 是否已压缩
    /// </summary>
    [JsonPropertyName("isCompressed")]
    [JsonPropertyOrder(15)]
    public bool IsCompressed { get; set; }

    /// <summary>
    /// 压缩后内容
    /// </summary>
    [JsonPropertyName("compressedContent")]
    [JsonPropertyOrder(16)]
    public string? CompressedContent { get; set; }

    /// <summary>
    /// 内容向量（用于相似度检索）
    /// </summary>
    [JsonPropertyName("embedding")]
    [JsonPropertyOrder(17)]
    public float[]? Embedding { get; set; }

    // 路由集成相关字段
    /// <summary>
    /// 使用的路由模型
    /// </summary>
    [JsonPropertyName("usedModel")]
    [JsonPropertyOrder(18)]
    public string? UsedModel { get; set; }

    /// <summary>
    /// 请求类型
    /// </summary>
    [JsonPropertyName("requestType")]
    [JsonPropertyOrder(19)]
    public RequestCategory? RequestType { get; set; }

    /// <summary>
    /// 路由成功率（使用该记忆时的路由成功率）
    /// </summary>
    [JsonPropertyName("routingSuccessRate")]
    [JsonPropertyOrder(20)]
    public float? RoutingSuccessRate { get; set; }

    /// <summary>
    /// 路由置信度
    /// </summary>
    [JsonPropertyName("routingConfidence")]
    [JsonPropertyOrder(21)]
    public float? RoutingConfidence { get; set; }

    /// <summary>
    /// Token使用量
    /// </summary>
    [JsonPropertyName("tokensUsed")]
    [JsonPropertyOrder(22)]
    public int? TokensUsed { get; set; }

    /// <summary>
    /// 推理时间（毫秒）
    /// </summary>
    [JsonPropertyName("responseTime")]
    [JsonPropertyOrder(23)]
    public int? ResponseTime { get; set; }
}

/// <summary>
/// 记忆类型
/// </summary>
public enum MemoryType
{
    /// <summary>
    /// 短期记忆
    /// </summary>
    ShortTerm = 1,

    /// <summary>
    /// 长期记忆
    /// </summary>
    LongTerm = 2,

    /// <summary>
    /// 情景记忆
    /// </summary>
    Episodic = 3,

    /// <summary>
    /// 语义记忆
    /// </summary>
    Semantic = 4,

    /// <summary>
    /// 程序记忆
    /// </summary>
    Procedural = 5
}

/// <summary>
/// 记忆重要性
/// </summary>
public enum MemoryImportance
{
    /// <summary>
    /// 低重要性
    /// </summary>
    Low = 1,

    /// <summary>
    /// 中等重要性
    /// </summary>
    Medium = 2,

    /// <summary>
    /// 高重要性
    /// </summary>
    High = 3,

    /// <summary>
    /// 关键重要性
    /// </summary>
    Critical = 4
}

/// <summary>
/// 记忆关系
/// </summary>
public class MemoryRelation
{
    /// <summary>
    /// 关系类型
    /// </summary>
    [JsonPropertyName("relationType")]
    [JsonPropertyOrder(1)]
    public string RelationType { get; set; } = string.Empty;

    /// <summary>
    /// 目标记忆ID
    /// </summary>
    [Required]
    [JsonPropertyName("targetMemoryId")]
    [JsonPropertyOrder(2)]
    public string TargetMemoryId { get; set; } = string.Empty;

    /// <summary>
    /// 关系强度
    /// </summary>
    [JsonPropertyName("strength")]
    [JsonPropertyOrder(3)]
    public float Strength { get; set; }

    /// <summary>
    /// 关系描述
    /// </summary>
    [JsonPropertyName("description")]
    [JsonPropertyOrder(4)]
    public string? Description { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    [JsonPropertyName("createdAt")]
    [JsonPropertyOrder(5)]
    public DateTime CreatedAt { get; set; }
}
