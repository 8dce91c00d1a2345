/*
 * Holds one tool call's outcome within a thinking round, keeping the raw output, a readable
 * summary, structured data, a success flag and metadata side by side.
 */
namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 一次工具调用在思考回合中的结果（路由脑视角：原文、摘要与结构化数据）。
/// </summary>
public class ToolExecutionResult
{
    /// <summary>工具名（多工具汇总时为 "multiple_tools"）。</summary>
    public string ToolName { get; set; } = string.Empty;

    /// <summary>工具输出原文。</summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>可读摘要（回复与事实锁定优先用它）。</summary>
    public string Summary { get; set; } = string.Empty;

    /// <summary>工具返回的结构化数据。</summary>
    public object? Data { get; set; }

    /// <summary>
    /// False marks a failed call, which the capability gate does not count as gathered evidence.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>工具元数据（如 duration_ms、message）。</summary>
    public Dictionary<string, object?> Metadata { get; set; } = new();
}
