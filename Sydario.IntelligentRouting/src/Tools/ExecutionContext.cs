using System;
using System.Collections.Generic;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 执行上下文
/// </summary>
public class ExecutionContext
{
    /// <summary>
    /// 会话ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// 用户输入
    /// </summary>
    public UserInput? UserInput { get; set; }

    /// <summary>
    /// 优先级
    /// </summary>
    public Priority Priority { get; set; } = Priority.Normal;

    /// <summary>
    /// 最大执行时间
    /// </summary>
    public TimeSpan? MaxExecutionTime { get; set; }

    /// <summary>
    /// 是否允许失败
    /// </summary>
    public bool AllowFailures { get; set; } = true;

    /// <summary>
    /// 额外上下文数据
    /// </summary>
    public Dictionary<string, object?> ContextData { get; set; } = new();
}
