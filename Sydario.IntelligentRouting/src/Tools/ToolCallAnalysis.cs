/*
 * A plain holder for counts, flags and an average time that describe a set of tool calls; it has
 * no behavior of its own.
 */
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具调用分析结果
/// </summary>
public class ToolCallAnalysis
{
    public int ToolCount { get; set; }
    public bool HasDependencies { get; set; }
    public bool HasHighPriorityTools { get; set; }
    public System.TimeSpan AverageEstimatedTime { get; set; }
    public int ResourceIntensiveTools { get; set; }
    public int NetworkDependentTools { get; set; }
}
