using System.Text.Json.Serialization;

namespace Sydario.Memory.Models;

/// <summary>
/// 记忆查询条件
/// </summary>
public class MemoryQuery
{
    /// <summary>
    /// 用户ID
    /// </summary>
    [JsonPropertyName("userId")]
    [JsonPropertyOrder(1)]
    public string? UserId { get; set; }

    /// <summary>
    /// 会话ID
    /// </summary>
    [JsonPropertyName("sessionId")]
    [JsonPropertyOrder(2)]
    public string? SessionId { get; set; }

    /// <summary>
    /// 记忆类型过滤
    /// </summary>
    [JsonPropertyName("types")]
    [JsonPropertyOrder(3)]
    public MemoryType[]? Types { get; set; }

    /// <summary>
    /// 时间范围开始
    /// </summary>
    [JsonPropertyName("fromTime")]
    [JsonPropertyOrder(4)]
    public DateTime? FromTime { get; set; }

    /// <summary>
    /// 时间范围结束
    /// </summary>
    [JsonPropertyName("toTime")]
    [JsonPropertyOrder(5)]
    public DateTime? ToTime { get; set; }

    /// <summary>
    /// 语义查询文本
    /// </summary>
    [JsonPropertyName("query")]
    [JsonPropertyOrder(6)]
    public string? Query { get; set; }

    /// <summary>
    /// 最大返回数量
    /// </summary>
    [JsonPropertyName("maxCount")]
    [JsonPropertyOrder(7)]
    public int MaxCount { get; set; } = 100;

    /// <summary>
    /// 排序字段
    /// </summary>
    [JsonPropertyName("sortField")]
    [JsonPropertyOrder(8)]
    public MemorySortField SortField { get; set; } = MemorySortField.CreatedAt;

    /// <summary>
    /// 排序方向
    /// </summary>
    [JsonPropertyName("sortDirection")]
    [JsonPropertyOrder(9)]
    public SortDirection SortDirection { get; set; } = SortDirection.Descending;

    /// <summary>
    /// 最小相似度阈值（用于语义查询）
    /// </summary>
    [JsonPropertyName("minSimilarity")]
    [JsonPropertyOrder(10)]
    public float MinSimilarity { get; set; } = 0.5f;

    /// <summary>
    /// 是否包含过期记忆
    /// </summary>
    [JsonPropertyName("includeExpired")]
    [JsonPropertyOrder(11)]
    public bool IncludeExpired { get; set; }

    /// <summary>
    /// 标签过滤
    /// </summary>
    [JsonPropertyName("tags")]
    [JsonPropertyOrder(12)]
    public string[]? Tags { get; set; }

    /// <summary>
    /// 重要性最小值
    /// </summary>
    [JsonPropertyName("minImportance")]
    [JsonPropertyOrder(13)]
    public MemoryImportance? MinImportance { get; set; }

    /// <summary>
    /// 跳过数量（分页用）
    /// </summary>
    [JsonPropertyName("skip")]
    [JsonPropertyOrder(14)]
    public int Skip { get; set; }

    /// <summary>
    /// 是否仅返回摘要
    /// </summary>
    [JsonPropertyName("summaryOnly")]
    [JsonPropertyOrder(15)]
    public bool SummaryOnly { get; set; }
}

/// <summary>
/// 记忆排序字段
/// </summary>
public enum MemorySortField
{
    /// <summary>
    /// 按创建时间
    /// </summary>
    CreatedAt,

    /// <summary>
    /// 按最后访问时间
    /// </summary>
    LastAccessedAt,

    /// <summary>
    /// 按访问次数
    /// </summary>
    AccessCount,

    /// <summary>
    /// 按重要性
    /// </summary>
    Importance,

    /// <summary>
    /// 按类型
    /// </summary>
    Type
}

/// <summary>
/// 排序方向
/// </summary>
public enum SortDirection
{
    /// <summary>
    /// 升序
    /// </summary>
    Ascending,

    /// <summary>
    /// 降序
    /// </summary>
    Descending
}
