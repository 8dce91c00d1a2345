/*
 * Describes one pending tool call: the tool's name, its named parameters, and the priority,
 * criticality and estimated time an execution strategy weighs.
 */
namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 一次待执行的工具调用（名称、参数与执行策略所需的提示）。
/// </summary>
public class ToolCall
{
    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty dictionary, so it is non-null unless replaced with null.
    /// </summary>
    public Dictionary<string, object> Parameters { get; set; } = new();

    /// <summary>优先级，数值越大越先执行（大于 5 视为高优先级）。</summary>
    public int Priority { get; set; }

    /// <summary>关键调用：失败时中止顺序执行。</summary>
    public bool IsCritical { get; set; }

    /// <summary>预估执行时长（策略选择用）。</summary>
    public TimeSpan EstimatedExecutionTime { get; set; }
}
