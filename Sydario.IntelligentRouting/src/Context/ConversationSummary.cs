using System;
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 对话总结
/// </summary>
public class ConversationSummary
{
    /// <summary>
    /// 总结文本
    /// </summary>
    public string SummaryText { get; set; } = string.Empty;

    /// <summary>
    /// 关键点
    /// </summary>
    public List<string> KeyPoints { get; set; } = new();

    /// <summary>
    /// 对话轮次范围
    /// </summary>
    public (int Start, int End) TurnRange { get; set; }

    /// <summary>
    /// 语调分析
    /// </summary>
    public ConversationTone Tone { get; set; }

    /// <summary>
    /// 总结时间戳
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 轮次计数
    /// </summary>
    public int OriginalTurnCount { get; set; }

    /// <summary>
    /// 主题
    /// </summary>
    public List<string> MainTopics { get; set; } = new();

    /// <summary>
    /// 用户偏好
    /// </summary>
    public List<string> UserPreferences { get; set; } = new();

    /// <summary>
    /// 待办事项
    /// </summary>
    public List<string> TodoItems { get; set; } = new();

    /// <summary>
    /// 元数据
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}
