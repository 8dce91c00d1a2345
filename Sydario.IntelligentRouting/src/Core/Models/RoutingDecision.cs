using Sydario.IntelligentRouting.Models;

namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 路由决策结果
/// </summary>
public class RoutingDecision
{
    /// <summary>
    /// 决策类型
    /// </summary>
    public DecisionType Type { get; set; }
    
    /// <summary>
    /// 选择的模型配置
    /// </summary>
    public ModelConfiguration? SelectedModel { get; set; }
    
    /// <summary>
    /// 决策置信度 (0.0 - 1.0)
    /// </summary>
    public float Confidence { get; set; }
    
    /// <summary>
    /// 推理过程
    /// </summary>
    public string Reasoning { get; set; } = string.Empty;
    
    /// <summary>
    /// 工具调用列表
    /// </summary>
    public ToolCall[] ToolCalls { get; set; } = Array.Empty<ToolCall>();
}
