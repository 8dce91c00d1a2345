using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具执行器接口，负责执行具体的工具调用
/// </summary>
public interface IToolExecutor
{
    /// <summary>
    /// 执行单个工具
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="input">用户输入</param>
    /// <param name="parameters">执行参数</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>执行结果</returns>
    Task<ToolResult> ExecuteToolAsync(string toolName, UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 批量执行工具调用
    /// </summary>
    /// <param name="toolCalls">工具调用列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>执行结果列表</returns>
    Task<ToolResult[]> ExecuteToolsAsync(ToolCall[] toolCalls, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 并行执行多个工具
    /// </summary>
    /// <param name="toolCalls">工具调用列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>执行结果列表</returns>
    Task<ToolResult[]> ExecuteToolsInParallelAsync(ToolCall[] toolCalls, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 验证工具调用
    /// </summary>
    /// <param name="toolCall">工具调用</param>
    /// <returns>验证结果</returns>
    ToolExecutionValidationResult ValidateToolCall(ToolCall toolCall);
    
    /// <summary>
    /// 获取执行统计信息
    /// </summary>
    /// <returns>执行统计</returns>
    ToolExecutionStatistics GetExecutionStatistics();
    
    /// <summary>
    /// 重置执行统计
    /// </summary>
    void ResetStatistics();
    
    /// <summary>
    /// 工具执行开始事件
    /// </summary>
    event EventHandler<ToolExecutionStartedEventArgs> ToolExecutionStarted;
    
    /// <summary>
    /// 工具执行完成事件
    /// </summary>
    event EventHandler<ToolExecutionCompletedEventArgs> ToolExecutionCompleted;
    
    /// <summary>
    /// 工具执行失败事件
    /// </summary>
    event EventHandler<ToolExecutionFailedEventArgs> ToolExecutionFailed;
}
