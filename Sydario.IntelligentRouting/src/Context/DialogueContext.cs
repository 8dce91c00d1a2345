using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 多轮对话上下文
/// </summary>
public class DialogueContext
{
    /// <summary>
    /// 对话总结
    /// </summary>
    public ConversationSummary Summary { get; set; }

    /// <summary>
    /// 上下文长度（轮次数）
    /// </summary>
    public int ContextLength { get; set; }

    /// <summary>
    /// 压缩策略
    /// </summary>
    public CompressionStrategy CompressionStrategy { get; set; }

    /// <summary>
    /// 上下文轮次（压缩后保留的对话轮次）
    /// </summary>
    public List<ConversationTurn> ContextTurns { get; set; } = new();

    /// <summary>
    /// 上下文质量评分 (0-1)
    /// </summary>
    public float ContextQuality { get; set; } = 1.0f;

    /// <summary>
    /// 元数据
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}

/// <summary>
/// 上下文压缩结果
/// </summary>
public class ContextCompressionResult
{
    /// <summary>
    /// 压缩策略
    /// </summary>
    public CompressionStrategy Strategy { get; set; }

    /// <summary>
    /// 压缩后的对话总结
    /// </summary>
    public ConversationSummary Summary { get; set; }

    /// <summary>
    /// 选中的对话轮次
    /// </summary>
    public List<ConversationTurn> SelectedTurns { get; set; } = new();

    /// <summary>
    /// 压缩后的长度
    /// </summary>
    public int CompressedLength { get; set; }

    /// <summary>
    /// 原始长度
    /// </summary>
    public int OriginalLength { get; set; }

    /// <summary>
    /// 压缩比例
    /// </summary>
    public float CompressionRatio => OriginalLength > 0 ? (float)CompressedLength / OriginalLength : 1.0f;

    /// <summary>
    /// 压缩原因/说明
    /// </summary>
    public string Reasoning { get; set; } = string.Empty;

    /// <summary>
    /// 保留的关键信息
    /// </summary>
    public List<string> PreservedKeyInfo { get; set; } = new();
}
