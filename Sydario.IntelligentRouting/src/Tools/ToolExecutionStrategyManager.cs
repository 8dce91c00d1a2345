/*
 * Picks and runs a strategy for executing a batch of tool calls. The manager keeps a
 * name-to-strategy map seeded with four built-in strategies, with the sequential one as fallback
 * for unknown names, and SelectBestStrategy walks ordered rules over a summary of the calls to
 * choose one by name. The two strategy classes shown both pass each call to IToolExecutor with the
 * context's user input, or a system command input when that is null: one awaits calls one after
 * another and can stop early, the other starts them all together and waits for every result.
 */
using Sydario.IntelligentRouting.Core.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具执行策略管理器
/// 负责管理和选择合适的执行策略
/// </summary>
public class ToolExecutionStrategyManager
{
    private readonly IWslContainerdLogger _logger;
    private readonly Dictionary<string, IExecutionStrategy> _strategies;
    /// <summary>
    /// Kept separately from the map, so re-registering "sequential" changes lookups by that name
    /// but not this fallback.
    /// </summary>
    private readonly IExecutionStrategy _defaultStrategy;

    public ToolExecutionStrategyManager(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _strategies = new Dictionary<string, IExecutionStrategy>();
        
        // 注册默认策略
        _defaultStrategy = new SequentialExecutionStrategy();
        RegisterStrategy("sequential", _defaultStrategy);
        RegisterStrategy("parallel", new ParallelExecutionStrategy());
        RegisterStrategy("adaptive", new AdaptiveExecutionStrategy());
        RegisterStrategy("priority", new PriorityBasedExecutionStrategy());
        
        _logger.LogInformation("工具执行策略管理器初始化完成，已注册 {StrategyCount} 个策略", _strategies.Count);
    }

    /// <summary>
    /// 注册执行策略
    /// </summary>
    public void RegisterStrategy(string name, IExecutionStrategy strategy)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("策略名称不能为空", nameof(name));
        
        // The indexer overwrites any strategy already registered under the same name instead of
        // throwing.
        _strategies[name] = strategy ?? throw new ArgumentNullException(nameof(strategy));
        _logger.LogInformation("注册工具执行策略: {StrategyName}", name);
    }

    /// <summary>
    /// 获取执行策略
    /// </summary>
    public IExecutionStrategy GetStrategy(string name)
    {
        // An unknown name silently yields the sequential default rather than an error.
        return _strategies.TryGetValue(name, out var strategy) ? strategy : _defaultStrategy;
    }

    /// <summary>
    /// 根据工具调用特征选择最佳策略
    /// </summary>
    public IExecutionStrategy SelectBestStrategy(ToolCall[] toolCalls, ExecutionContext context)
    {
        // Null or empty input returns before AnalyzeToolCalls, which keeps
        // CalculateAverageEstimatedTime from dividing by zero.
        if (toolCalls == null || toolCalls.Length == 0)
            return _defaultStrategy;

        // 分析工具调用的特征
        var analysis = AnalyzeToolCalls(toolCalls, context);

        // 根据分析结果选择策略
        if (analysis.ToolCount == 1)
        {
            return _defaultStrategy; // 单个工具使用顺序执行
        }
        
        if (analysis.HasDependencies)
        {
            return GetStrategy("sequential"); // 有依赖关系使用顺序执行
        }
        
        // Rules are checked in order, so a long estimated batch goes to parallel even if it also
        // holds high-priority tools; e.g. estimates of 2 s and 10 s average 6 s and pick parallel.
        if (analysis.AverageEstimatedTime > TimeSpan.FromSeconds(5))
        {
            return GetStrategy("parallel"); // 执行时间长使用并行执行
        }
        
        // A priority above 5 on any call counts, so priority 6 or higher selects the priority
        // strategy.
        if (analysis.HasHighPriorityTools)
        {
            return GetStrategy("priority"); // 有高优先级工具使用优先级策略
        }
        
        return GetStrategy("adaptive"); // 默认使用自适应策略
    }

    /// <summary>
    /// 分析工具调用
    /// </summary>
    private ToolCallAnalysis AnalyzeToolCalls(ToolCall[] toolCalls, ExecutionContext context)
    {
        return new ToolCallAnalysis
        {
            ToolCount = toolCalls.Length,
            HasDependencies = HasDependencies(toolCalls),
            HasHighPriorityTools = toolCalls.Any(tc => tc.Priority > 5),
            AverageEstimatedTime = CalculateAverageEstimatedTime(toolCalls),
            ResourceIntensiveTools = toolCalls.Count(tc => IsResourceIntensive(tc.ToolName)),
            NetworkDependentTools = toolCalls.Count(tc => IsNetworkDependent(tc.ToolName))
        };
    }

    /// <summary>
    /// 检查是否有依赖关系
    /// </summary>
    private bool HasDependencies(ToolCall[] toolCalls)
    {
        return false; // 目前没有显式依赖检查
    }

    /// <summary>
    /// 计算平均预估执行时间
    /// </summary>
    private TimeSpan CalculateAverageEstimatedTime(ToolCall[] toolCalls)
    {
        // Sums estimates in milliseconds and divides by the call count; callers guarantee at least
        // one call.
        return TimeSpan.FromMilliseconds(toolCalls.Sum(tc => tc.EstimatedExecutionTime.TotalMilliseconds) / toolCalls.Length);
    }

    /// <summary>
    /// 检查是否是资源密集型工具
    /// </summary>
    private bool IsResourceIntensive(string toolName)
    {
        // 基于工具名称判断资源密集程度
        var resourceIntensiveTools = new[] { "ollama_inference", "model_management" };
        // Matching is an exact, case-sensitive string comparison against the fixed names.
        return resourceIntensiveTools.Contains(toolName);
    }

    /// <summary>
    /// 检查是否依赖网络
    /// </summary>
    private bool IsNetworkDependent(string toolName)
    {
        // 基于工具名称判断是否依赖网络
        var networkDependentTools = new[] { "ollama_inference", "model_management" };
        return networkDependentTools.Contains(toolName);
    }
}

/// <summary>
/// 顺序执行策略
/// 按顺序逐个执行工具
/// </summary>
public class SequentialExecutionStrategy : IExecutionStrategy
{
    public string Name => "Sequential";

    public async Task<ToolResult[]> ExecuteAsync(ToolCall[] toolCalls, IToolExecutor executor, 
        ExecutionContext context, CancellationToken cancellationToken = default)
    {
        var results = new List<ToolResult>();
        
        foreach (var toolCall in toolCalls)
        {
            // The fallback input is built per call when the context carries none, so each
            // execution gets its own instance.
            var userInput = context.UserInput ?? new UserInput 
            { 
                Content = "系统调用", 
                UserId = "system", 
                Type = InputType.Command 
            };
            var result = await executor.ExecuteToolAsync(toolCall.ToolName, userInput, toolCall.Parameters, cancellationToken);
            results.Add(result);
            
            // 如果是关键工具失败，停止执行后续工具
            if (!result.Success && toolCall.IsCritical)
            {
                // The failed critical result is kept, but later calls are never run, so the
                // returned array can be shorter than the input.
                break;
            }
        }
        
        return results.ToArray();
    }
}

/// <summary>
/// 并行执行策略
/// 同时执行多个工具
/// </summary>
public class ParallelExecutionStrategy : IExecutionStrategy
{
    public string Name => "Parallel";

    public async Task<ToolResult[]> ExecuteAsync(ToolCall[] toolCalls, IToolExecutor executor, 
        ExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Select is lazy; Task.WhenAll enumerates it and thereby starts every call at once, with
        // no early stop for critical failures.
        var tasks = toolCalls.Select(async toolCall =>
        {
            var userInput = context.UserInput ?? new UserInput 
            { 
                Content = "系统调用", 
                UserId = "system", 
                Type = InputType.Command 
            };
            return await executor.ExecuteToolAsync(toolCall.ToolName, userInput, toolCall.Parameters, cancellationToken);
        });
        
        // WhenAll returns results in the same order as toolCalls; if any call throws, awaiting it
        // throws and no results are returned.
        return await Task.WhenAll(tasks);
    }
}
