/*
 * Keeps registered tools in a concurrent dictionary keyed by name and raises events when tools are
 * added, removed or change availability. Registering initializes a tool before storing it;
 * unregistering removes it first and then cleans it up. Queries and statistics work on snapshots
 * of the current values. Bulk initialize and cleanup run every stored tool concurrently and
 * collect counts and failures under a shared lock.
 */
using System.Collections.Concurrent;
using System.Linq;
using Sydario.IntelligentRouting.Intent;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具注册表实现
/// </summary>
public class ToolRegistry : IToolRegistry
{
    /// <summary>
    /// 日志记录器
    /// </summary>
    private readonly IWslContainerdLogger _logger;

    /// <summary>
    /// 工具索引
    /// </summary>
    private readonly ConcurrentDictionary<string, ITool> _tools;

    /// <summary>
    /// 锁对象
    /// </summary>
    private readonly object _lockObject = new();

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">日志记录器</param>
    public ToolRegistry(IWslContainerdLogger logger)
    {
        // The registry logs on every path, so a missing logger fails at construction rather than
        // at first use.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Uses the default string comparer, so names are matched by exact, case-sensitive text.
        _tools = new ConcurrentDictionary<string, ITool>();

        _logger.LogInformation("工具注册表初始化完成");
    }

    /// <inheritdoc />
    public event EventHandler<ToolRegisteredEventArgs>? ToolRegistered;

    /// <inheritdoc />
    public event EventHandler<ToolUnregisteredEventArgs>? ToolUnregistered;

    /// <inheritdoc />
    public event EventHandler<ToolStatusChangedEventArgs>? ToolStatusChanged;

    /// <inheritdoc />
    public async Task<bool> RegisterToolAsync(ITool tool, CancellationToken cancellationToken = default)
    {
        if (tool == null)
        {
            _logger.LogWarning("尝试注册空工具实例");
            return false;
        }

        // A tool with a blank name cannot be stored, because the name is the dictionary key.
        if (string.IsNullOrWhiteSpace(tool.Name))
        {
            _logger.LogWarning("工具名称为空，无法注册");
            return false;
        }

        try
        {
            _logger.LogInformation("开始注册工具: {0}", tool.Name);
            
            // 重复注册：不可让启动路径靠异常分支表达幂等，否则日志会被逐条 Warning 刷屏。
            if (_tools.ContainsKey(tool.Name))
            {
                _logger.LogDebug("工具 {0} 已存在，跳过重复注册", tool.Name);
                // An existing name returns true without initializing the new instance or raising
                // events, so the first registered instance is kept.
                return true;
            }

            // 初始化工具
            var initialized = await tool.InitializeAsync(cancellationToken);
            // A tool whose initialization returns false is never stored.
            if (!initialized)
            {
                _logger.LogError("工具 {ToolName} 初始化失败", tool.Name);
                return false;
            }

            // Because existing names return earlier, this is usually false. It is true only if
            // another registration of the same name completed during InitializeAsync. A newly
            // added available tool therefore also raises ToolStatusChanged from false to true.
            var oldAvailability = _tools.TryGetValue(tool.Name, out var oldTool) && oldTool != null && oldTool.IsAvailable;
            var newAvailability = tool.IsAvailable;

            // If a concurrent registration stored the same name meanwhile, this instance replaces
            // it.
            _tools.AddOrUpdate(tool.Name, tool, (key, oldValue) => tool);
            _logger.LogInformation("工具 {0} 注册成功，类别: {1}, 优先级: {2}",
                tool.Name, tool.Category, tool.Priority);

            // Handlers run synchronously here. One that throws lands in the general catch, so the
            // call returns false although the tool stays stored.
            ToolRegistered?.Invoke(this, new ToolRegisteredEventArgs(tool));

            if (oldAvailability != newAvailability)
            {
                ToolStatusChanged?.Invoke(this, new ToolStatusChangedEventArgs(tool.Name, oldAvailability, newAvailability));
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("工具 {0} 注册被取消", tool.Name);
            // Cancellation is rethrown, unlike other errors, which become a false result.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册工具 {ToolName} 时发生错误", tool.Name);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> UnregisterToolAsync(string toolName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(toolName))
        {
            _logger.LogWarning("工具名称为空，无法注销");
            return false;
        }

        try
        {
            _logger.LogInformation("开始注销工具: {0}", toolName);

            // The tool leaves the dictionary before cleanup runs, so it is no longer returned by
            // lookups even if cleanup fails or throws.
            if (!_tools.TryRemove(toolName, out var removedTool))
            {
                _logger.LogWarning("工具 {0} 不存在，无法注销", toolName);
                return false;
            }

            // 清理工具资源
            var cleaned = await removedTool.CleanupAsync(cancellationToken);
            // A false cleanup still counts as a successful unregister; the event is raised and
            // true is returned.
            if (!cleaned)
            {
                _logger.LogWarning("工具 {0} 清理失败", toolName);
                // 继续执行，不影响注销操作
            }

            _logger.LogInformation("工具 {0} 注销成功", toolName);
            ToolUnregistered?.Invoke(this, new ToolUnregisteredEventArgs(toolName));
            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("工具 {0} 注销被取消", toolName);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注销工具 {ToolName} 时发生错误", toolName);
            return false;
        }
    }

    /// <inheritdoc />
    public ITool? GetTool(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
            return null;

        _tools.TryGetValue(toolName, out var tool);
        return tool;
    }

    /// <inheritdoc />
    public IEnumerable<ITool> GetAllTools()
    {
        // Returns a copied list, so callers can enumerate it while tools are registered or
        // removed.
        return _tools.Values.ToList();
    }

    /// <inheritdoc />
    public IEnumerable<ITool> GetToolsByCategory(ToolCategory category)
    {
        return _tools.Values.Where(t => t.Category == category).ToList();
    }

    /// <inheritdoc />
    public IEnumerable<ITool> GetToolsByIntent(IntentType intentType)
    {
        return _tools.Values.Where(t => t.SupportedIntents.Contains(intentType)).ToList();
    }

    /// <inheritdoc />
    public IEnumerable<ITool> GetToolsByPriority(IntentType intentType, int maxCount = 5)
    {
        // Lower Priority values come first. With priorities 3, 1 and 2 and maxCount 2, the tools
        // with 1 and 2 are returned. Unavailable tools are skipped before the count is applied.
        return _tools.Values.Where(t => t.SupportedIntents.Contains(intentType) && t.IsAvailable)
                           .OrderBy(t => t.Priority)
                           .Take(maxCount)
                           .ToList();
    }

    /// <inheritdoc />
    public bool IsToolRegistered(string toolName)
    {
        // Blank names return false instead of reaching the dictionary, which rejects null keys.
        return !string.IsNullOrWhiteSpace(toolName) && _tools.ContainsKey(toolName);
    }

    /// <inheritdoc />
    public int GetToolCount()
    {
        return _tools.Count;
    }

    /// <inheritdoc />
    public ToolRegistryStatistics GetStatistics()
    {
        // One snapshot feeds every figure, so the totals agree with each other even if the
        // registry changes meanwhile.
        var tools = _tools.Values.ToList();

        // An empty registry gives an average priority of 0 instead of calling Average on an empty
        // list, which would throw.
        var statistics = new ToolRegistryStatistics
        {
            TotalTools = tools.Count,
            AvailableTools = tools.Count(t => t.IsAvailable),
            AveragePriority = tools.Count > 0 ? tools.Average(t => t.Priority) : 0
        };

        // 按类别统计
        foreach (ToolCategory category in Enum.GetValues<ToolCategory>())
        {
            // Categories with no tools are left out of the dictionary instead of being stored as
            // zero.
            var count = tools.Count(t => t.Category == category);
            if (count > 0)
            {
                statistics.ToolsByCategory[category] = count;
            }
        }

        // 按意图统计
        foreach (IntentType intentType in Enum.GetValues<IntentType>())
        {
            // A tool that supports several intents is counted under each one, so these counts can
            // add up to more than TotalTools.
            var count = tools.Count(t => t.SupportedIntents.Contains(intentType));
            if (count > 0)
            {
                statistics.ToolsByIntent[intentType] = count;
            }
        }

        _logger.LogDebug("生成工具统计信息 - 总工具数: {TotalTools}, 可用工具数: {AvailableTools}",
            statistics.TotalTools, statistics.AvailableTools);

        return statistics;
    }

    /// <summary>
    /// 初始化所有已注册的工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>初始化结果</returns>
    public async Task<ToolInitializationResult> InitializeAllToolsAsync(CancellationToken cancellationToken = default)
    {
        // Calls InitializeAsync on every stored tool, including tools that RegisterToolAsync
        // already initialized once.
        _logger.LogInformation("开始初始化所有工具，工具数量: {0}", _tools.Count);
        
        var startTime = DateTime.UtcNow;
        var result = new ToolInitializationResult();
        var failedTools = new Dictionary<string, string>();

        try
        {
            // Each tool's work is awaited together below, so tools initialize concurrently and
            // their order is not defined.
            var tasks = _tools.Values.Select(async tool =>
            {
                try
                {
                    var success = await tool.InitializeAsync(cancellationToken);
                    // The shared counters and the failure dictionary are updated from concurrent
                    // continuations, so every update takes this lock.
                    lock (_lockObject)
                    {
                        if (success)
                        {
                            result.SuccessCount++;
                            _logger.LogDebug("工具 {ToolName} 初始化成功", tool.Name);
                        }
                        else
                        {
                            result.FailureCount++;
                            failedTools[tool.Name] = "初始化返回false";
                            _logger.LogWarning("工具 {0} 初始化失败", tool.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This also catches OperationCanceledException thrown by a tool, so a
                    // cancelled tool counts as a failure with its message and does not end the
                    // call. Logging happens outside the lock.
                    lock (_lockObject)
                    {
                        result.FailureCount++;
                        failedTools[tool.Name] = ex.Message;
                    }
                    _logger.LogError(ex, "工具 {ToolName} 初始化时发生异常", tool.Name);
                }
            });

            await Task.WhenAll(tasks);

            // Success means zero failures, so an empty registry reports success with both counts
            // at 0.
            result.IsSuccess = result.FailureCount == 0;
            result.FailedTools = failedTools;
            result.TotalTime = DateTime.UtcNow - startTime;

            _logger.LogInformation("工具初始化完成 - 成功: {0}, 失败: {1}, 耗时: {2}ms",
                result.SuccessCount, result.FailureCount, result.TotalTime.TotalMilliseconds);

            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("工具初始化被取消");
            throw;
        }
        catch (Exception ex)
        {
            // On this path the partial counts are kept but FailedTools is not assigned.
            _logger.LogError(ex, "工具初始化过程中发生错误");
            result.IsSuccess = false;
            result.TotalTime = DateTime.UtcNow - startTime;
            return result;
        }
    }

    /// <summary>
    /// 清理所有已注册的工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理结果</returns>
    public async Task<ToolCleanupResult> CleanupAllToolsAsync(CancellationToken cancellationToken = default)
    {
        // Runs CleanupAsync on every stored tool but leaves all of them registered and raises no
        // unregister events.
        _logger.LogInformation("开始清理所有工具，工具数量: {0}", _tools.Count);
        
        var startTime = DateTime.UtcNow;
        var result = new ToolCleanupResult();
        var failedTools = new Dictionary<string, string>();

        try
        {
            var tasks = _tools.Values.Select(async tool =>
            {
                try
                {
                    var success = await tool.CleanupAsync(cancellationToken);
                    // Uses the same lock as bulk initialization for the counters and failure
                    // names.
                    lock (_lockObject)
                    {
                        if (success)
                        {
                            result.SuccessCount++;
                            _logger.LogDebug("工具 {ToolName} 清理成功", tool.Name);
                        }
                        else
                        {
                            result.FailureCount++;
                            failedTools[tool.Name] = "清理返回false";
                            _logger.LogWarning("工具 {0} 清理失败", tool.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions, including cancellation from a tool, are recorded per tool so
                    // that the other cleanups still finish.
                    lock (_lockObject)
                    {
                        result.FailureCount++;
                        failedTools[tool.Name] = ex.Message;
                    }
                    _logger.LogError(ex, "工具 {ToolName} 清理时发生异常", tool.Name);
                }
            });

            await Task.WhenAll(tasks);

            // FailedTools maps each failed tool name to "清理返回false" or to the exception message.
            result.IsSuccess = result.FailureCount == 0;
            result.FailedTools = failedTools;
            result.TotalTime = DateTime.UtcNow - startTime;

            _logger.LogInformation("工具清理完成 - 成功: {0}, 失败: {1}, 耗时: {2}ms",
                result.SuccessCount, result.FailureCount, result.TotalTime.TotalMilliseconds);

            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("工具清理被取消");
            throw;
        }
        catch (Exception ex)
        {
            // On unexpected errors the result is returned with IsSuccess false instead of
            // throwing; only cancellation propagates.
            _logger.LogError(ex, "工具清理过程中发生错误");
            result.IsSuccess = false;
            result.TotalTime = DateTime.UtcNow - startTime;
            return result;
        }
    }
}
