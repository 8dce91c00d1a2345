using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具执行策略接口，定义不同的执行方式
/// </summary>
public interface IExecutionStrategy
{
    /// <summary>
    /// 执行策略名称
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// 执行工具调用列表
    /// </summary>
    /// <param name="toolCalls">工具调用列表</param>
    /// <param name="executor">工具执行器</param>
    /// <param name="context">执行上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>执行结果列表</returns>
    Task<ToolResult[]> ExecuteAsync(
        ToolCall[] toolCalls,
        IToolExecutor executor,
        ExecutionContext context,
        CancellationToken cancellationToken = default);
}
