/*
 * Runs tool calls one after another in descending order of each call's Priority, awaiting each
 * before the next starts, and returns results in that executed order rather than in input order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 基于优先级的执行策略
/// </summary>
public class PriorityBasedExecutionStrategy : IExecutionStrategy
{
    public string Name => "PriorityBased";

    public async Task<ToolResult[]> ExecuteAsync(
        ToolCall[] toolCalls,
        IToolExecutor executor,
        ExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // 按优先级排序（高优先级先执行）
        var orderedCalls = toolCalls.OrderByDescending(tc => tc.Priority).ToArray();
        
        // 顺序执行，确保高优先级工具先执行
        var results = new List<ToolResult>();
        
        foreach (var toolCall in orderedCalls)
        {
            var userInput = context.UserInput ?? new UserInput { Content = "系统调用", UserId = "system", Type = InputType.Command };
            // An exception from any call ends the loop, and no partial results are returned.
            var result = await executor.ExecuteToolAsync(toolCall.ToolName, userInput, toolCall.Parameters, cancellationToken);
            results.Add(result);
        }
        
        return results.ToArray();
    }
}
