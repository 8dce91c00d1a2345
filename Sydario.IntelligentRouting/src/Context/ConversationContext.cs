using System;
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 对话上下文信息
/// </summary>
public class ConversationContext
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
    /// 当前用户输入
    /// </summary>
    public string CurrentInput { get; set; } = string.Empty;

    /// <summary>
    /// 会话对话轮次列表
    /// </summary>
    public List<ConversationTurn> ConversationTurns { get; set; } = new();

    /// <summary>
    /// 近期消息
    /// </summary>
    public List<ConversationMessageItem> RecentMessages { get; set; } = new();

    /// <summary>
    /// 当前滚动摘要（可为空）
    /// </summary>
    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// 估算的总token数量
    /// </summary>
    public int EstimatedTokenCount { get; set; }

    /// <summary>
    /// 对话轮次数
    /// </summary>
    public int TurnCount { get; set; }

    /// <summary>
    /// 消息总数
    /// </summary>
    public int MessageCount { get; set; }

    /// <summary>
    /// 上下文构建时间
    /// </summary>
    public DateTime BuiltAt { get; set; }

    /// <summary>
    /// 是否为有效的对话
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// 错误信息（如果有）
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// 单条消息条目
/// </summary>
public class ConversationMessageItem
{
    /// <summary>
    /// 消息 Id
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 所属轮次 Id（可选）
    /// </summary>
    public Guid? TurnId { get; set; }

    /// <summary>
    /// 消息角色
    /// </summary>
    public short Role { get; set; }

    /// <summary>
    /// 消息类型，默认 final
    /// </summary>
    public string Kind { get; set; } = "final";

    /// <summary>
    /// 消息内容
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 附加元数据
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}

/// <summary>
/// 对话轮次
/// </summary>
public class ConversationTurn
{
    /// <summary>
    /// 轮次ID
    /// </summary>
    public Guid TurnId { get; set; }

    /// <summary>
    /// 用户输入
    /// </summary>
    public string? UserInput { get; set; }

    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTime? UserTimestamp { get; set; }

    /// <summary>
    /// AI响应
    /// </summary>
    public string? AssistantResponse { get; set; }

    /// <summary>
    /// AI响应时间戳
    /// </summary>
    public DateTime? AssistantTimestamp { get; set; }

    /// <summary>
    /// 主题
    /// </summary>
    public string? Topic { get; set; }

    /// <summary>
    /// 重要性评分 (0-1)
    /// </summary>
    public float Importance { get; set; } = 0.5f;

    /// <summary>
    /// 元数据
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}
