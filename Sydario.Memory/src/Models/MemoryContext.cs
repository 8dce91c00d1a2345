namespace Sydario.Memory.Models;

/// <summary>
/// 记忆上下文
/// </summary>
public class MemoryContext
{
    /// <summary>
    /// 用户ID
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// 会话ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// 相关的记忆列表
    /// </summary>
    public MemoryResult[] RelevantMemories { get; set; } = Array.Empty<MemoryResult>();

    /// <summary>
    /// 上下文摘要
    /// </summary>
    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// 上下文文本（用于注入LLM）
    /// </summary>
    public string ContextText { get; set; } = string.Empty;

    /// <summary>
    /// 上下文长度
    /// </summary>
    public int ContextLength { get; set; }

    /// <summary>
    /// 估计的token数量
    /// </summary>
    public int EstimatedTokenCount { get; set; }

    /// <summary>
    /// 构建时间
    /// </summary>
    public DateTime BuiltAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 模型名称
    /// </summary>
    public string? ModelName { get; set; }

    /// <summary>
    /// 最大token限制
    /// </summary>
    public int? MaxTokenLimit { get; set; }

    /// <summary>
    /// 是否成功
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// 错误消息（如果失败）
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 上下文质量评分 (0.0-1.0)
    /// </summary>
    public float QualityScore { get; set; }
}
