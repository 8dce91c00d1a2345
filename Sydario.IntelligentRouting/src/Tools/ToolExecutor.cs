/*
 * Runs named tools from a tool registry, singly, in sequence or concurrently, and reports a failed
 * or rejected single run as an unsuccessful ToolResult instead of throwing. ExecuteToolAsync is
 * the one path every run takes: it checks the name, looks the tool up, checks availability and
 * validates parameters, then raises the start event, awaits the tool, stamps elapsed time, records
 * statistics and raises the completed or failed event. The two batch methods only build a
 * placeholder UserInput per call and delegate to it, so all events and statistics flow through
 * that method. Statistics live in one shared instance guarded by a lock, and readers only get
 * copies. The remaining classes carry data for validation, statistics and registry event and
 * lifecycle reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具执行器实现。
/// 
/// 负责工具的执行、结果处理和错误管理。
/// </summary>
public class ToolExecutor : IToolExecutor
{
    /// <summary>
    /// Tools are fetched from the registry by name on every execution and validation, so a tool
    /// added, removed or made unavailable later affects the next call.
    /// </summary>
    private readonly IToolRegistry _toolRegistry;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// The live statistics instance is changed only inside _statisticsLock by UpdateStatistics and
    /// ResetStatistics. Callers never receive it, only the copies built by GetExecutionStatistics.
    /// </summary>
    private readonly ToolExecutionStatistics _statistics;
    /// <summary>
    /// Parallel runs call UpdateStatistics from concurrent continuations, so every read and write
    /// of _statistics goes through this lock.
    /// </summary>
    private readonly object _statisticsLock = new();
    /// <summary>
    /// 初始化 ToolExecutor 类的新实例。
    /// </summary>
    /// <param name="toolRegistry">工具注册管理器</param>
    /// <param name="logger">日志记录器</param>
    public ToolExecutor(
        IToolRegistry toolRegistry,
        IWslContainerdLogger logger)
    {
        // Both dependencies are required, and a null one fails construction with
        // ArgumentNullException.
        _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _statistics = new ToolExecutionStatistics();
        
        _logger.LogInformation("工具执行器初始化完成");
    }
    /// <summary>
    /// 工具执行开始事件。
    /// 
    /// 当工具开始执行时触发此事件，用于监控和日志记录。
    /// 包含工具名称、开始时间等信息。
    /// 
    /// 使用场景：
    /// - 进度监控
    /// - 性能分析
    /// - 调试日志
    /// </summary>
    public event EventHandler<ToolExecutionStartedEventArgs>? ToolExecutionStarted;
    /// <summary>
    /// 工具执行完成事件。
    /// 
    /// 当工具成功完成执行时触发此事件。
    /// 包含执行结果、耗时等信息。
    /// 
    /// 使用场景：
    /// - 结果处理
    /// - 性能统计
    /// - 成功率监控
    /// </summary>
    public event EventHandler<ToolExecutionCompletedEventArgs>? ToolExecutionCompleted;
    /// <summary>
    /// 工具执行失败事件。
    /// 
    /// 当工具执行失败时触发此事件。
    /// 包含错误信息、失败原因等。
    /// 
    /// 使用场景：
    /// - 错误处理
    /// - 失败分析
    /// - 告警通知
    /// </summary>
    public event EventHandler<ToolExecutionFailedEventArgs>? ToolExecutionFailed;
    /// <summary>
    /// 异步执行指定的工具。
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="input">用户输入</param>
    /// <param name="parameters">工具执行参数</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>工具执行结果</returns>
    public async Task<ToolResult> ExecuteToolAsync(
        string toolName,
        UserInput input,
        Dictionary<string, object?> parameters,
        CancellationToken cancellationToken = default)
    {
        // This check runs before the try and before startTime is captured. An empty or whitespace
        // name therefore yields an error result with zero ExecutionTime, raises no event and is
        // not counted in statistics. The result's ToolName keeps the name as given, which may be
        // null.
        if (string.IsNullOrWhiteSpace(toolName))
        {
            _logger.LogWarning("工具名称为空，无法执行");
            return CreateErrorResult(toolName, "工具名称为空");
        }
        // startTime is taken before the registry lookup, so the measured ExecutionTime also covers
        // lookup, validation and the ToolExecutionStarted handlers, not only the tool's own work.
        var startTime = DateTime.UtcNow;
        
        _logger.LogInformation("开始执行工具: {0}", toolName);
        
        try
        {
            // A missing tool, an unavailable tool and failed validation all return before the
            // start event and before statistics. These rejections are invisible to event
            // subscribers and to GetExecutionStatistics, and their ExecutionTime stays zero.
            var tool = _toolRegistry.GetTool(toolName);
            if (tool == null)
            {
                _logger.LogError("工具 {ToolName} 不存在", toolName);
                return CreateErrorResult(toolName, "工具不存在");
            }
            if (!tool.IsAvailable)
            {
                _logger.LogWarning("工具 {0} 当前不可用", toolName);
                return CreateErrorResult(toolName, "工具不可用");
            }
            // 验证参数
            var validationResult = tool.ValidateParameters(parameters);
            // After a pass the tool is run with validationResult.ValidatedParameters, not the raw
            // dictionary, so it sees whatever the validator returns. After a fail, all messages
            // are joined with a comma and space into one error string.
            if (!validationResult.IsValid)
            {
                _logger.LogWarning("工具 {0} 参数验证失败: {1}", 
                    toolName, string.Join(", ", validationResult.ErrorMessages));
                return CreateErrorResult(toolName, $"参数验证失败: {string.Join(", ", validationResult.ErrorMessages)}");
            }
            // 触发执行开始事件
            ToolExecutionStarted?.Invoke(this, new ToolExecutionStartedEventArgs(toolName, startTime));
            // 执行工具
            var result = await tool.ExecuteAsync(input, validationResult.ValidatedParameters, cancellationToken);
            // 计算执行时间
            result.ExecutionTime = DateTime.UtcNow - startTime;
            // 更新统计信息
            UpdateStatistics(toolName, result.Success, result.ExecutionTime);
            // Reaching here means the tool returned normally, its ExecutionTime was overwritten
            // with the measured span, and statistics already counted the run. The Success flag
            // alone decides whether the completed or the failed event fires. A tool-reported
            // failure passes on the tool's own ErrorMessage.
            if (result.Success)
            {
                _logger.LogInformation("工具 {0} 执行成功，耗时: {1}ms", 
                    toolName, result.ExecutionTime.TotalMilliseconds);
                // 触发执行完成事件
                ToolExecutionCompleted?.Invoke(this, new ToolExecutionCompletedEventArgs(toolName, result, startTime));
            }
            else
            {
                _logger.LogWarning("工具 {0} 执行失败: {1}", toolName, result.ErrorMessage);
                // 触发执行失败事件
                ToolExecutionFailed?.Invoke(this, new ToolExecutionFailedEventArgs(toolName, result.ErrorMessage, startTime));
            }
            // Returns the tool's own result with ExecutionTime set by this method.
            return result;
        }
        catch (OperationCanceledException)
        {
            // This catches OperationCanceledException and subclasses such as TaskCanceledException
            // thrown anywhere in the try, whether or not cancellationToken itself was cancelled.
            // Unlike other exceptions, cancellation raises no failure event and is not added to
            // statistics.
            _logger.LogWarning("工具 {0} 执行被取消", toolName);
            var cancelResult = CreateErrorResult(toolName, "执行被取消");
            cancelResult.ExecutionTime = DateTime.UtcNow - startTime;
            return cancelResult;
        }
        catch (Exception ex)
        {
            // Every other exception lands here, including one thrown by a ToolExecutionStarted or
            // ToolExecutionCompleted handler. This branch does not update statistics, so a run
            // whose completed handler throws stays counted as a success while the caller gets an
            // error result.
            _logger.LogError(ex, "工具 {ToolName} 执行时发生异常", toolName);
            var errorResult = CreateErrorResult(toolName, ex.Message);
            // Unlike the pre-execution rejections, this result carries the real elapsed time.
            errorResult.ExecutionTime = DateTime.UtcNow - startTime;
            // 触发执行失败事件
            ToolExecutionFailed?.Invoke(this, new ToolExecutionFailedEventArgs(toolName, ex.Message, startTime));
            // An exception thrown by a ToolExecutionFailed handler inside this catch is not caught
            // and reaches the caller.
            return errorResult;
        }
    }
    /// <summary>
    /// 异步批量执行多个工具。
    /// </summary>
    /// <param name="toolCalls">工具调用数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>工具执行结果数组</returns>
    public async Task<ToolResult[]> ExecuteToolsAsync(
        ToolCall[] toolCalls,
        CancellationToken cancellationToken = default)
    {
        // A null array and an empty array both return an empty array, never null.
        if (toolCalls == null || toolCalls.Length == 0)
        {
            _logger.LogWarning("工具调用列表为空");
            return Array.Empty<ToolResult>();
        }
        _logger.LogInformation("开始批量执行工具，工具数量: {0}", toolCalls.Length);
        var results = new ToolResult[toolCalls.Length];
        
        // 串行执行工具（避免资源竞争）
        for (int i = 0; i < toolCalls.Length; i++)
        {
            var toolCall = toolCalls[i];
            // The batch API takes no user input, so each call gets its own placeholder UserInput
            // with fixed content, user id "system" and the Command type.
            var input = new UserInput
            {
                Content = "临时输入",
                UserId = "system",
                Type = InputType.Command
            };
            // Calls run strictly one after another, and results[i] always matches toolCalls[i].
            // The loop never checks cancellationToken itself, and ExecuteToolAsync turns
            // cancellation into a result. After cancellation, every remaining call is still
            // attempted and returns whatever its tool does with the cancelled token.
            results[i] = await ExecuteToolAsync(toolCall.ToolName, input, toolCall.Parameters, cancellationToken);
        }
        // For example, 3 calls with 2 successes logs 2/3. Rejected calls count as failures here,
        // although statistics never recorded them.
        var successCount = results.Count(r => r.Success);
        _logger.LogInformation("批量工具执行完成 - 成功: {0}/{1}", 
            successCount, toolCalls.Length);
        return results;
    }
    /// <summary>
    /// 异步并行执行多个工具。
    /// </summary>
    /// <param name="toolCalls">工具调用数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>工具执行结果数组</returns>
    public async Task<ToolResult[]> ExecuteToolsInParallelAsync(
        ToolCall[] toolCalls,
        CancellationToken cancellationToken = default)
    {
        if (toolCalls == null || toolCalls.Length == 0)
        {
            _logger.LogWarning("工具调用列表为空");
            return Array.Empty<ToolResult>();
        }
        _logger.LogInformation("开始并行执行工具，工具数量: {0}", toolCalls.Length);
        // Select is lazy, so no tool starts until Task.WhenAll enumerates the sequence. WhenAll
        // then starts every call without any concurrency limit, and the runs overlap once each
        // reaches its first await.
        var tasks = toolCalls.Select(async toolCall =>
        {
            var input = new UserInput
            {
                Content = "临时输入",
                UserId = "system",
                Type = InputType.Command
            };
            return await ExecuteToolAsync(toolCall.ToolName, input, toolCall.Parameters, cancellationToken);
        });
        // WhenAll returns results in the order of toolCalls, whatever the completion order. Events
        // from these runs can be raised concurrently on different threads, so subscribers must
        // cope with overlapping calls.
        var results = await Task.WhenAll(tasks);
        
        var successCount = results.Count(r => r.Success);
        _logger.LogInformation("并行工具执行完成 - 成功: {0}/{1}", 
            successCount, toolCalls.Length);
        return results;
    }
    /// <summary>
    /// 验证工具调用是否有效。
    /// </summary>
    /// <param name="toolCall">工具调用信息</param>
    /// <returns>验证结果</returns>
    public ToolExecutionValidationResult ValidateToolCall(ToolCall toolCall)
    {
        // Repeats ExecuteToolAsync's pre-checks in the same order, stopping at the first failure,
        // but never runs the tool, raises events or touches statistics. The result starts with
        // IsValid false and an empty ErrorMessages array.
        var result = new ToolExecutionValidationResult();
        if (toolCall == null)
        {
            result.IsValid = false;
            result.ErrorMessages = new[] { "工具调用为空" };
            return result;
        }
        if (string.IsNullOrWhiteSpace(toolCall.ToolName))
        {
            result.IsValid = false;
            result.ErrorMessages = new[] { "工具名称为空" };
            return result;
        }
        var tool = _toolRegistry.GetTool(toolCall.ToolName);
        if (tool == null)
        {
            result.IsValid = false;
            // These messages include the tool name, while ExecuteToolAsync uses fixed texts in its
            // error results. The same problem therefore reads differently from the two methods.
            result.ErrorMessages = new[] { $"工具 {toolCall.ToolName} 不存在" };
            return result;
        }
        if (!tool.IsAvailable)
        {
            result.IsValid = false;
            result.ErrorMessages = new[] { $"工具 {toolCall.ToolName} 不可用" };
            return result;
        }
        // The tool's ValidatedParameters are discarded here, and ExecuteToolAsync looks up and
        // validates again when it runs. A passing result therefore does not promise that a later
        // execution is accepted if the registry or the tool's state changes in between.
        var validationResult = tool.ValidateParameters(toolCall.Parameters);
        if (!validationResult.IsValid)
        {
            result.IsValid = false;
            // Passes through the tool's full message array rather than one joined string.
            result.ErrorMessages = validationResult.ErrorMessages;
            return result;
        }
        // On success ErrorMessages keeps its default empty array.
        result.IsValid = true;
        return result;
    }
    /// <summary>
    /// 获取工具执行统计信息。
    /// </summary>
    /// <returns>执行统计信息</returns>
    public ToolExecutionStatistics GetExecutionStatistics()
    {
        // Every field, including a new copy of the per-tool dictionary, is copied under the lock.
        // The snapshot is consistent, and later updates or a reset do not change what the caller
        // holds. The copy keeps the stored LastUpdated instead of the current time.
        lock (_statisticsLock)
        {
            return new ToolExecutionStatistics
            {
                TotalExecutions = _statistics.TotalExecutions,
                SuccessfulExecutions = _statistics.SuccessfulExecutions,
                FailedExecutions = _statistics.FailedExecutions,
                AverageExecutionTime = _statistics.AverageExecutionTime,
                ToolExecutionCounts = new Dictionary<string, int>(_statistics.ToolExecutionCounts),
                LastUpdated = _statistics.LastUpdated
            };
        }
    }
    /// <summary>
    /// 重置工具执行统计信息。
    /// </summary>
    public void ResetStatistics()
    {
        lock (_statisticsLock)
        {
            _statistics.TotalExecutions = 0;
            _statistics.SuccessfulExecutions = 0;
            _statistics.FailedExecutions = 0;
            _statistics.AverageExecutionTime = TimeSpan.Zero;
            // The dictionary is cleared in place because the live instance is never handed out, so
            // no caller holds a reference to it.
            _statistics.ToolExecutionCounts.Clear();
            // A reset also stamps LastUpdated in UTC, so it reads as an update.
            _statistics.LastUpdated = DateTime.UtcNow;
        }
        
        _logger.LogInformation("工具执行统计信息已重置");
    }
    /// <summary>
    /// Called only after a tool returned a result, never for rejections, cancellation or caught
    /// exceptions. Each call adds to exactly one of the success and failure counters, so within
    /// this executor SuccessfulExecutions plus FailedExecutions equals TotalExecutions, also after
    /// a reset.
    /// </summary>
    private void UpdateStatistics(string toolName, bool success, TimeSpan executionTime)
    {
        lock (_statisticsLock)
        {
            _statistics.TotalExecutions++;
            if (success)
            {
                _statistics.SuccessfulExecutions++;
            }
            else
            {
                _statistics.FailedExecutions++;
            }
            // 更新平均执行时间
            var totalTime = _statistics.AverageExecutionTime.TotalMilliseconds * (_statistics.TotalExecutions - 1) + executionTime.TotalMilliseconds;
            // Incremental mean, where n already includes this run: previous total = old average ×
            // (n − 1). Example: an average of 100 ms over 2 runs and a third run of 160 ms gives n
            // = 3, totalTime = 100 × 2 + 160 = 360, and a new average of 360 / 3 = 120 ms. On the
            // first run n − 1 is 0, so the average equals that run's time.
            _statistics.AverageExecutionTime = TimeSpan.FromMilliseconds(totalTime / _statistics.TotalExecutions);
            // 更新工具执行计数
            if (_statistics.ToolExecutionCounts.ContainsKey(toolName))
            {
                // Per-tool counts include both successful and failed runs. They are keyed with the
                // default string comparer, which is ordinal and case-sensitive, so names that
                // differ only in case are counted separately.
                _statistics.ToolExecutionCounts[toolName]++;
            }
            else
            {
                _statistics.ToolExecutionCounts[toolName] = 1;
            }
            _statistics.LastUpdated = DateTime.UtcNow;
        }
    }
    private ToolResult CreateErrorResult(string toolName, string errorMessage)
    {
        // Every error result is unsuccessful, not cacheable and starts with zero ExecutionTime.
        // Only ExecuteToolAsync's cancel and exception branches overwrite that time.
        return new ToolResult
        {
            ToolName = toolName,
            Success = false,
            ErrorMessage = errorMessage,
            ExecutionTime = TimeSpan.Zero,
            IsCacheable = false
        };
    }
}
/// <summary>
/// 工具执行验证结果。
/// 
/// 包含工具调用验证的整体结果和详细验证信息。
/// </summary>
public class ToolExecutionValidationResult
{
    /// <summary>
    /// 验证结果状态。
    /// 
    /// true 表示所有验证通过，工具可以安全执行。
    /// false 表示验证失败，需要检查详细错误信息。
    /// 
    /// 验证内容包括：
    /// - 工具名称是否存在
    /// - 工具是否可用
    /// - 参数是否有效且完整
    /// </summary>
    public bool IsValid { get; set; }
    /// <summary>
    /// 错误消息数组。
    /// 
    /// 包含所有验证失败的详细错误信息，帮助调用方
    /// 理解验证失败的原因并采取相应的修正措施。
    /// 
    /// 错误类型：
    /// - 工具名称错误
    /// - 参数格式错误
    /// - 工具不可用
    /// </summary>
    public string[] ErrorMessages { get; set; } = Array.Empty<string>();
}
/// <summary>
/// 工具执行统计信息。
/// 
/// 包含工具执行的详细统计数据，用于性能分析、监控和优化。
/// </summary>
public class ToolExecutionStatistics
{
    /// <summary>
    /// 总执行次数。
    /// 
    /// 所有工具执行的总次数，包括成功和失败的执行。
    /// 用于评估工具的使用频率和重要性。
    /// </summary>
    public int TotalExecutions { get; set; }
    /// <summary>
    /// 成功执行次数。
    /// 
    /// 工具成功完成的执行次数。
    /// 通过此数值可以计算成功率：SuccessfulExecutions / TotalExecutions
    /// </summary>
    public int SuccessfulExecutions { get; set; }
    /// <summary>
    /// 失败执行次数。
    /// 
    /// 工具执行失败的次数。
    /// 低失败率表示工具稳定性好，高失败率需要进一步调查。
    /// </summary>
    public int FailedExecutions { get; set; }
    /// <summary>
    /// 平均执行时间。
    /// 
    /// 所有工具执行的平均耗时。
    /// 用于性能监控和工具选择优化。
    /// </summary>
    public TimeSpan AverageExecutionTime { get; set; }
    /// <summary>
    /// 各工具的执行次数统计。
    /// 
    /// 按工具名称分组的执行次数统计，键为工具名称，
    /// 值为该工具的执行次数。用于分析工具使用模式
    /// 和识别最常用或最不可靠的工具。
    /// </summary>
    public Dictionary<string, int> ToolExecutionCounts { get; set; } = new();
    /// <summary>
    /// 统计信息最后更新时间。
    /// 
    /// 记录统计数据的最后更新时间，用于判断统计信息的时效性。
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
/// <summary>
/// 工具执行开始事件参数。
/// 
/// 包含工具开始执行时的相关信息，用于监控和日志记录。
/// 当工具开始执行时会触发此事件。
/// </summary>
public class ToolExecutionStartedEventArgs : EventArgs
{
    /// <summary>
    /// 工具名称。
    /// 
    /// 开始执行的工具名称，用于标识具体的工具。
    /// </summary>
    public string ToolName { get; }
    /// <summary>
    /// 执行开始时间。
    /// 
    /// 工具开始执行的时间戳，用于计算执行耗时和进度监控。
    /// </summary>
    public DateTime StartTime { get; }
    /// <summary>
    /// 初始化 ToolExecutionStartedEventArgs 类的新实例。
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="startTime">开始时间</param>
    public ToolExecutionStartedEventArgs(string toolName, DateTime startTime)
    {
        // StartTime is whatever the caller passes. ExecuteToolAsync passes the UTC time it
        // captured before the lookup, so the started event and the matching completed or failed
        // event carry the same value.
        ToolName = toolName;
        StartTime = startTime;
    }
}
/// <summary>
/// 工具执行完成事件参数。
/// 
/// 包含工具成功执行完成后的结果信息。
/// 用于工具完成处理和结果通知。
/// </summary>
public class ToolExecutionCompletedEventArgs : EventArgs
{
    /// <summary>
    /// 工具名称。
    /// 
    /// 完成执行的工具名称，用于标识具体的工具。
    /// </summary>
    public string ToolName { get; }
    /// <summary>
    /// 工具执行结果。
    /// 
    /// 包含工具执行的完整结果信息。
    /// </summary>
    public ToolResult Result { get; }
    /// <summary>
    /// 执行开始时间。
    /// 
    /// 工具开始执行的时间戳。
    /// </summary>
    public DateTime StartTime { get; }
    /// <summary>
    /// 初始化 ToolExecutionCompletedEventArgs 类的新实例。
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="result">执行结果</param>
    /// <param name="startTime">开始时间</param>
    public ToolExecutionCompletedEventArgs(string toolName, ToolResult result, DateTime startTime)
    {
        ToolName = toolName;
        // Result holds the tool's result after ExecutionTime has been set, so handlers can read
        // the measured duration from it.
        Result = result;
        StartTime = startTime;
    }
}
/// <summary>
/// 工具执行失败事件参数。
/// 
/// 包含工具执行失败时的错误信息。
/// 用于错误处理和告警通知。
/// </summary>
public class ToolExecutionFailedEventArgs : EventArgs
{
    /// <summary>
    /// 工具名称。
    /// 
    /// 执行失败的工具名称，用于标识具体的工具。
    /// </summary>
    public string ToolName { get; }
    /// <summary>
    /// 错误信息。
    /// 
    /// 工具执行失败的详细错误信息。
    /// </summary>
    public string ErrorMessage { get; }
    /// <summary>
    /// 执行开始时间。
    /// 
    /// 工具开始执行的时间戳。
    /// </summary>
    public DateTime StartTime { get; }
    /// <summary>
    /// 初始化 ToolExecutionFailedEventArgs 类的新实例。
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="errorMessage">错误信息</param>
    /// <param name="startTime">开始时间</param>
    public ToolExecutionFailedEventArgs(string toolName, string errorMessage, DateTime startTime)
    {
        ToolName = toolName;
        // For a tool-reported failure this is the tool's ErrorMessage, and for a caught exception
        // it is ex.Message. Cancellation never produces these arguments.
        ErrorMessage = errorMessage;
        StartTime = startTime;
    }
}
/// <summary>
/// 工具注册事件参数。
/// 
/// 包含工具注册成功后的相关信息。
/// 用于注册通知和状态更新。
/// </summary>
public class ToolRegisteredEventArgs : EventArgs
{
    /// <summary>
    /// 已注册的工具。
    /// 
    /// 成功注册的工具实例。
    /// </summary>
    public ITool Tool { get; }
    /// <summary>
    /// 注册时间。
    /// 
    /// 工具注册成功的时间戳。
    /// </summary>
    public DateTime RegisteredAt { get; }
    /// <summary>
    /// 初始化 ToolRegisteredEventArgs 类的新实例。
    /// </summary>
    /// <param name="tool">已注册的工具</param>
    public ToolRegisteredEventArgs(ITool tool)
    {
        Tool = tool;
        // The time is taken in UTC inside the constructor, so it records when these arguments were
        // created, not a time supplied by the caller.
        RegisteredAt = DateTime.UtcNow;
    }
}
/// <summary>
/// 工具注销事件参数。
/// 
/// 包含工具注销成功后的相关信息。
/// 用于注销通知和清理操作。
/// </summary>
public class ToolUnregisteredEventArgs : EventArgs
{
    /// <summary>
    /// 已注销的工具名称。
    /// 
    /// 被注销的工具名称。
    /// </summary>
    public string ToolName { get; }
    /// <summary>
    /// 注销时间。
    /// 
    /// 工具注销成功的时间戳。
    /// </summary>
    public DateTime UnregisteredAt { get; }
    /// <summary>
    /// 初始化 ToolUnregisteredEventArgs 类的新实例。
    /// </summary>
    /// <param name="toolName">已注销的工具名称</param>
    public ToolUnregisteredEventArgs(string toolName)
    {
        ToolName = toolName;
        // As with registration, the time is taken in UTC when the arguments are constructed.
        UnregisteredAt = DateTime.UtcNow;
    }
}
/// <summary>
/// 工具状态变更事件参数。
/// 
/// 包含工具状态变更的相关信息。
/// 用于状态监控和健康检查。
/// </summary>
public class ToolStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// 工具名称。
    /// 
    /// 状态发生变更的工具名称。
    /// </summary>
    public string ToolName { get; }
    /// <summary>
    /// 旧状态。
    /// 
    /// 状态变更前的工具可用性状态。
    /// </summary>
    public bool OldStatus { get; }
    /// <summary>
    /// 新状态。
    /// 
    /// 状态变更后的工具可用性状态。
    /// </summary>
    public bool NewStatus { get; }
    /// <summary>
    /// 变更时间。
    /// 
    /// 工具状态变更的时间戳。
    /// </summary>
    public DateTime ChangedAt { get; }
    /// <summary>
    /// 初始化 ToolStatusChangedEventArgs 类的新实例。
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="oldStatus">旧状态</param>
    /// <param name="newStatus">新状态</param>
    public ToolStatusChangedEventArgs(string toolName, bool oldStatus, bool newStatus)
    {
        // The constructor does not require oldStatus and newStatus to differ. ChangedAt is taken
        // in UTC at construction.
        ToolName = toolName;
        OldStatus = oldStatus;
        NewStatus = newStatus;
        ChangedAt = DateTime.UtcNow;
    }
}
/// <summary>
/// 工具注册统计信息。
/// 
/// 包含工具注册表的详细统计数据，用于监控和分析工具系统的状态。
/// </summary>
public class ToolRegistryStatistics
{
    /// <summary>
    /// 总工具数量。
    /// 
    /// 当前已注册的总工具数量，包括所有分类的工具。
    /// </summary>
    public int TotalTools { get; set; }
    /// <summary>
    /// 可用工具数量。
    /// 
    /// 当前可用的工具数量，指 IsAvailable 为 true 的工具数量。
    /// </summary>
    public int AvailableTools { get; set; }
    /// <summary>
    /// 按分类分组的工具数量统计。
    /// 
    /// 键为工具分类，值为该分类下的工具数量。
    /// 用于分析工具系统的功能分布和完整性。
    /// </summary>
    public Dictionary<ToolCategory, int> ToolsByCategory { get; set; } = new();
    /// <summary>
    /// 按意图类型分组的工具数量统计。
    /// 
    /// 键为意图类型，值为支持该意图的工具数量。
    /// 用于分析工具系统对不同意图的支持程度。
    /// </summary>
    public Dictionary<IntentType, int> ToolsByIntent { get; set; } = new();
    /// <summary>
    /// 平均工具优先级。
    /// 
    /// 所有已注册工具的平均优先级，用于评估工具系统的整体优先级分布。
    /// </summary>
    public double AveragePriority { get; set; }
    /// <summary>
    /// 统计信息生成时间。
    /// 
    /// 统计信息生成的时间戳，用于判断统计信息的时效性。
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
}
/// <summary>
/// 工具初始化结果。
/// 
/// 包含工具注册表初始化操作的结果信息，用于监控初始化过程和诊断问题。
/// </summary>
public class ToolInitializationResult
{
    /// <summary>
    /// 初始化是否成功。
    /// 
    /// 整体初始化操作的成功状态。
    /// </summary>
    public bool IsSuccess { get; set; }
    /// <summary>
    /// 成功初始化的工具数量。
    /// 
    /// 成功完成初始化的工具数量，用于评估初始化效果。
    /// </summary>
    public int SuccessCount { get; set; }
    /// <summary>
    /// 初始化失败的工具数量。
    /// 
    /// 初始化失败的工具数量，用于分析问题工具和优化初始化流程。
    /// </summary>
    public int FailureCount { get; set; }
    /// <summary>
    /// 初始化失败的工具详情。
    /// 
    /// 存储每个失败工具的具体失败原因，键为工具名称，值为失败原因。
    /// 用于详细的故障排查和问题定位。
    /// </summary>
    public Dictionary<string, string> FailedTools { get; set; } = new();
    /// <summary>
    /// 初始化总耗时。
    /// 
    /// 整个初始化过程的总耗时，用于性能分析和优化。
    /// </summary>
    public TimeSpan TotalTime { get; set; }
}
/// <summary>
/// 工具清理结果。
/// 
/// 包含工具注册表清理操作的结果信息，用于监控清理过程和诊断问题。
/// </summary>
public class ToolCleanupResult
{
    /// <summary>
    /// 清理是否成功。
    /// 
    /// 整体清理操作的成功状态。
    /// </summary>
    public bool IsSuccess { get; set; }
    /// <summary>
    /// 成功清理的工具数量。
    /// 
    /// 成功完成清理的工具数量，用于评估清理效果。
    /// </summary>
    public int SuccessCount { get; set; }
    /// <summary>
    /// 清理失败的工具数量。
    /// 
    /// 清理失败的工具数量，用于分析问题工具和资源泄漏风险。
    /// </summary>
    public int FailureCount { get; set; }
    /// <summary>
    /// 清理失败的工具详情。
    /// 
    /// 存储每个失败工具的具体失败原因，键为工具名称，值为失败原因。
    /// 用于详细的故障排查和资源清理问题定位。
    /// </summary>
    public Dictionary<string, string> FailedTools { get; set; } = new();
    /// <summary>
    /// 清理总耗时。
    /// 
    /// 整个清理过程的总耗时，用于性能分析和优化。
    /// </summary>
    public TimeSpan TotalTime { get; set; }
}
