/*
 * Splits a batch of tool calls into two groups by exact tool name, runs the light group
 * concurrently and then the heavy group one call at a time, and returns all results in that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 自适应执行策略
/// 根据工具调用的特征自动选择最佳执行方式
/// </summary>
public class AdaptiveExecutionStrategy : IExecutionStrategy
{
    public string Name => "Adaptive";

    public async Task<ToolResult[]> ExecuteAsync(
        ToolCall[] toolCalls,
        IToolExecutor executor,
        ExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // 资源密集型工具串行执行
        var resourceIntensive = toolCalls.Where(tc => IsResourceIntensive(tc.ToolName)).ToArray();
        // Both filters use the same test, so each call lands in exactly one group. Results do not
        // keep input order: for calls [ollama_inference, A, B] the result is [A, B,
        // ollama_inference].
        var lightweight = toolCalls.Where(tc => !IsResourceIntensive(tc.ToolName)).ToArray();
        
        var results = new List<ToolResult>();
        
        // 轻量级工具并行执行
        if (lightweight.Length > 0)
        {
            var lightweightTasks = lightweight.Select(async toolCall =>
            {
                // With no user input in the context, each call gets a fixed command-type input
                // attributed to the system.
                var userInput = context.UserInput ?? new UserInput { Content = "系统调用", UserId = "system", Type = InputType.Command };
                return await executor.ExecuteToolAsync(toolCall.ToolName, userInput, toolCall.Parameters, cancellationToken);
            });
            // WhenAll keeps the light results in input order. If any light call throws, the
            // exception surfaces here and no heavy call starts.
            results.AddRange(await Task.WhenAll(lightweightTasks));
        }
        
        // 资源密集型工具串行执行
        foreach (var toolCall in resourceIntensive)
        {
            var userInput = context.UserInput ?? new UserInput { Content = "系统调用", UserId = "system", Type = InputType.Command };
            var result = await executor.ExecuteToolAsync(toolCall.ToolName, userInput, toolCall.Parameters, cancellationToken);
            results.Add(result);
        }
        
        return results.ToArray();
    }

    /// <summary>
    /// Matching is exact and case-sensitive against the two listed names.
    /// </summary>
    private bool IsResourceIntensive(string toolName)
    {
        // 定义资源密集型工具
        var resourceIntensiveTools = new[] { "ollama_inference", "model_management" };
        return resourceIntensiveTools.Contains(toolName);
    }
}
