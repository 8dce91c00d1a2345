/*
 * Runs registered tools by name, with parameter checks, retries using capped exponential backoff,
 * lifecycle events and shared running statistics. ExecuteToolAsync is the one path every call
 * takes. It looks the tool up in the registry, checks availability and parameters, and hands the
 * validated parameters to ExecuteWithRetryAsync. It then stamps the total elapsed time, updates
 * statistics under a lock and raises the completed or failed event. The two batch methods group
 * calls with AnalyzeDependencies and send each call back through ExecuteToolAsync, one at a time
 * or all of a group at once. Retry policies come from a per-tool map filled by SetToolRetryPolicy,
 * falling back to a built-in default.
 */
using System.Collections.Concurrent;
using WslContainerd.Logging.Abstractions;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Tools
{
    /// <summary>
    /// 增强版智能体工具执行器 - 提供稳定可靠的工具执行能力
    /// </summary>
    public class EnhancedToolExecutor : IToolExecutor
    {
        private readonly IToolRegistry _toolRegistry;
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Mutable totals shared by every execution; all reads and writes go through
        /// _statisticsLock, and GetExecutionStatistics hands out copies rather than this instance.
        /// </summary>
        private readonly ToolExecutionStatistics _statistics;
        private readonly object _statisticsLock = new object();
        /// <summary>
        /// Used for any tool with no entry in _toolRetryPolicies: up to 3 retries after the first
        /// try, so at most 4 executions, waiting 500, 1000 and 2000 ms. Only TimeoutException and
        /// TaskCanceledException thrown by the tool are retried as exceptions.
        /// </summary>
        private readonly RetryPolicy _defaultRetryPolicy;
        /// <summary>
        /// Per-tool overrides keyed by exact tool name with the default case-sensitive string
        /// comparer; written by SetToolRetryPolicy and read by GetRetryPolicy.
        /// </summary>
        private readonly Dictionary<string, RetryPolicy> _toolRetryPolicies;

        // 执行事件
        public event EventHandler<ToolExecutionStartedEventArgs>? ToolExecutionStarted;
        public event EventHandler<ToolExecutionCompletedEventArgs>? ToolExecutionCompleted;
        /// <summary>
        /// Failed is raised both for a result with Success false and for an exception caught in
        /// ExecuteToolAsync, but not for calls rejected before execution starts or for
        /// cancellation.
        /// </summary>
        public event EventHandler<ToolExecutionFailedEventArgs>? ToolExecutionFailed;

        /// <summary>
        /// 初始化增强版工具执行器
        /// </summary>
        /// <param name="toolRegistry">工具注册表</param>
        /// <param name="logger">日志记录器</param>
        public EnhancedToolExecutor(IToolRegistry toolRegistry, IWslContainerdLogger logger)
        {
            _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _statistics = new ToolExecutionStatistics();
            _toolRetryPolicies = new Dictionary<string, RetryPolicy>();
            
            // 设置默认重试策略
            _defaultRetryPolicy = new RetryPolicy
            {
                MaxRetryAttempts = 3,
                BaseDelay = TimeSpan.FromMilliseconds(500),
                MaxDelay = TimeSpan.FromSeconds(5),
                BackoffMultiplier = 2.0,
                RetryableExceptions = new[] { typeof(TimeoutException), typeof(TaskCanceledException) }
            };

            _logger.LogInformation("增强版工具执行器初始化完成");
        }

        /// <summary>
        /// 执行工具
        /// </summary>
        /// <param name="toolName">工具名称</param>
        /// <param name="input">用户输入</param>
        /// <param name="parameters">工具参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>工具执行结果</returns>
        public async Task<ToolResult> ExecuteToolAsync(string toolName, UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            // Rejected before timing, start logging, statistics or events; the error result echoes
            // the given name, which may be null.
            if (string.IsNullOrWhiteSpace(toolName))
            {
                _logger.LogWarning("工具名称为空，无法执行");
                return CreateErrorResult(toolName, "工具名称为空");
            }

            // Taken before the registry lookup, so ExecutionTime covers the lookup, validation,
            // every retry attempt and the backoff delays.
            var startTime = DateTime.UtcNow;
            _logger.LogInformation("开始执行工具: {0}", toolName);

            try
            {
                // 检查工具是否存在
                var tool = _toolRegistry.GetTool(toolName);
                // The not-found, unavailable and invalid-parameter returns happen before
                // ToolExecutionStarted, so they raise no event, leave statistics untouched and
                // keep ExecutionTime at zero.
                if (tool == null)
                {
                    _logger.LogError("工具 {ToolName} 不存在", toolName);
                    return CreateErrorResult(toolName, "工具不存在");
                }

                // 检查工具是否可用
                if (!tool.IsAvailable)
                {
                    _logger.LogWarning("工具 {0} 当前不可用", toolName);
                    return CreateErrorResult(toolName, "工具不可用");
                }

                // 验证参数
                var validationResult = tool.ValidateParameters(parameters);
                // Only a valid result proceeds, and from here the tool receives
                // validationResult.ValidatedParameters rather than the caller's dictionary, so
                // what the validator puts there is what the tool sees.
                if (!validationResult.IsValid)
                {
                    _logger.LogWarning("工具 {0} 参数验证失败: {1}", toolName, string.Join(", ", validationResult.ErrorMessages));
                    return CreateErrorResult(toolName, "参数验证失败: " + string.Join(", ", validationResult.ErrorMessages));
                }

                // 触发开始事件
                ToolExecutionStarted?.Invoke(this, new ToolExecutionStartedEventArgs(toolName, startTime));

                // 执行工具（带重试机制）
                var result = await ExecuteWithRetryAsync(tool, input, validationResult.ValidatedParameters, toolName, cancellationToken);

                // 更新执行时间
                result.ExecutionTime = DateTime.UtcNow - startTime;

                // 更新统计信息
                UpdateStatistics(toolName, result.Success, result.ExecutionTime);

                // Statistics were already counted above for both outcomes; this branch only picks
                // the log line and the event that follow.
                if (result.Success)
                {
                    _logger.LogInformation("工具 {0} 执行成功，耗时: {1}ms", toolName, result.ExecutionTime.TotalMilliseconds);
                    ToolExecutionCompleted?.Invoke(this, new ToolExecutionCompletedEventArgs(toolName, result, startTime));
                }
                else
                {
                    _logger.LogWarning("工具 {0} 执行失败: {1}", toolName, result.ErrorMessage);
                    ToolExecutionFailed?.Invoke(this, new ToolExecutionFailedEventArgs(toolName, result.ErrorMessage, startTime));
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                // Reached when the caller's token is cancelled during a backoff delay or the tool
                // call, because the retry loop lets that exception through; cancellation is not
                // counted in statistics and raises no failed event.
                _logger.LogWarning("工具 {0} 执行被取消", toolName);
                var cancelResult = CreateErrorResult(toolName, "执行被取消");
                cancelResult.ExecutionTime = DateTime.UtcNow - startTime;
                return cancelResult;
            }
            catch (Exception ex)
            {
                // Exceptions from the registry, from ValidateParameters or from an event handler,
                // and any the retry loop lets through, land here; this raises ToolExecutionFailed
                // but, unlike a failed result, is not counted in statistics.
                _logger.LogError(ex,"工具 {ToolName} 执行时发生异常", toolName);
                var errorResult = CreateErrorResult(toolName, ex.Message);
                errorResult.ExecutionTime = DateTime.UtcNow - startTime;
                ToolExecutionFailed?.Invoke(this, new ToolExecutionFailedEventArgs(toolName, ex.Message, startTime));
                return errorResult;
            }
        }

        /// <summary>
        /// 批量执行工具
        /// </summary>
        /// <param name="toolCalls">工具调用列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>执行结果数组</returns>
        public async Task<ToolResult[]> ExecuteToolsAsync(ToolCall[] toolCalls, CancellationToken cancellationToken = default)
        {
            // Null and empty input both yield an empty array without touching the registry.
            if (toolCalls == null || toolCalls.Length == 0)
            {
                _logger.LogWarning("工具调用列表为空");
                return Array.Empty<ToolResult>();
            }

            _logger.LogInformation("开始批量执行工具，工具数量: {0}", toolCalls.Length);

            // 分析工具执行顺序（支持并行执行独立工具）
            var executionBatches = AnalyzeDependencies(toolCalls);

            // Pre-sized to the input length and filled by mapping each batch result back to its
            // call's position, so the output lines up with toolCalls rather than with execution
            // order.
            var results = new ToolResult[toolCalls.Length];

            // 按批次执行工具
            foreach (var batch in executionBatches)
            {
                // Batches run one after another, and ExecuteBatchAsync also awaits each call in
                // turn, so this method never runs two tools at once.
                var batchResults = await ExecuteBatchAsync(batch, cancellationToken);

                // 将批次结果映射回原始顺序
                for (int i = 0; i < batch.Length; i++)
                {
                    // Array.IndexOf returns the position of the first element of toolCalls that
                    // equals this call under ToolCall's Equals.
                    var originalIndex = Array.IndexOf(toolCalls, batch[i]);
                    if (originalIndex >= 0)
                    {
                        results[originalIndex] = batchResults[i];
                    }
                }
            }

            var successCount = results.Count(r => r.Success);
            _logger.LogInformation("批量工具执行完成 - 成功: {0}/{1}", successCount, toolCalls.Length);

            return results;
        }

        /// <summary>
        /// 并行执行多个工具
        /// </summary>
        /// <param name="toolCalls">工具调用列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>执行结果数组</returns>
        public async Task<ToolResult[]> ExecuteToolsInParallelAsync(ToolCall[] toolCalls, CancellationToken cancellationToken = default)
        {
            if (toolCalls == null || toolCalls.Length == 0)
            {
                _logger.LogWarning("工具调用列表为空");
                return Array.Empty<ToolResult>();
            }

            _logger.LogInformation("开始并行执行工具，工具数量: {0}", toolCalls.Length);

            // 分析工具依赖关系，识别可以并行执行的工具
            var executionBatches = AnalyzeDependencies(toolCalls);

            // Results are appended in batch order, which is the order of toolCalls while no call
            // has dependencies.
            var allResults = new List<ToolResult>();

            // 按批次并行执行
            foreach (var batch in executionBatches)
            {
                // Within one batch every call is started before any is awaited; the next batch
                // begins only after the whole batch has finished.
                var batchResults = await ExecuteBatchInParallelAsync(batch, cancellationToken);
                allResults.AddRange(batchResults);
            }

            var successCount = allResults.Count(r => r.Success);
            _logger.LogInformation("并行工具执行完成 - 成功: {0}/{1}", successCount, toolCalls.Length);

            return allResults.ToArray();
        }

        /// <summary>
        /// 验证工具调用
        /// </summary>
        /// <param name="toolCall">工具调用</param>
        /// <returns>验证结果</returns>
        public ToolExecutionValidationResult ValidateToolCall(ToolCall toolCall)
        {
            // Runs the same registry, availability and parameter checks as ExecuteToolAsync
            // without executing, logging or touching statistics, and stops at the first check that
            // fails.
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
                result.ErrorMessages = new[] { $"工具 {toolCall.ToolName} 不存在" };
                return result;
            }

            if (!tool.IsAvailable)
            {
                result.IsValid = false;
                result.ErrorMessages = new[] { $"工具 {toolCall.ToolName} 不可用" };
                return result;
            }

            // 验证参数
            var paramValidation = tool.ValidateParameters(toolCall.Parameters);
            if (!paramValidation.IsValid)
            {
                result.IsValid = false;
                // The only branch that can report several messages; it passes the tool's own
                // messages through unchanged.
                result.ErrorMessages = paramValidation.ErrorMessages;
                return result;
            }

            result.IsValid = true;
            return result;
        }

        /// <summary>
        /// 获取执行统计信息
        /// </summary>
        /// <returns>执行统计信息</returns>
        public ToolExecutionStatistics GetExecutionStatistics()
        {
            lock (_statisticsLock)
            {
                // Built under the lock with a new dictionary for the per-tool counts, so the
                // caller gets a consistent snapshot that later executions and resets do not
                // change.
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
        /// 重置统计信息
        /// </summary>
        public void ResetStatistics()
        {
            lock (_statisticsLock)
            {
                _statistics.TotalExecutions = 0;
                _statistics.SuccessfulExecutions = 0;
                _statistics.FailedExecutions = 0;
                _statistics.AverageExecutionTime = TimeSpan.Zero;
                // Clears the shared dictionary in place; earlier snapshots keep their values
                // because each holds its own copy.
                _statistics.ToolExecutionCounts.Clear();
                _statistics.LastUpdated = DateTime.UtcNow;
            }

            _logger.LogInformation("工具执行统计信息已重置");
        }

        /// <summary>
        /// 设置工具特定的重试策略
        /// </summary>
        /// <param name="toolName">工具名称</param>
        /// <param name="retryPolicy">重试策略</param>
        public void SetToolRetryPolicy(string toolName, RetryPolicy retryPolicy)
        {
            if (string.IsNullOrWhiteSpace(toolName))
                throw new ArgumentException("工具名称不能为空", nameof(toolName));

            // A later call for the same name replaces the earlier policy. The object is stored as
            // given, so changing its properties afterwards affects later executions.
            _toolRetryPolicies[toolName] = retryPolicy ?? throw new ArgumentNullException(nameof(retryPolicy));
            _logger.LogInformation("为工具 {0} 设置重试策略", toolName);
        }

        #region 私有方法

        /// <summary>
        /// 带重试机制的工具执行
        /// </summary>
        private async Task<ToolResult> ExecuteWithRetryAsync(ITool tool, UserInput input, 
            Dictionary<string, object> parameters, string toolName, CancellationToken cancellationToken)
        {
            // Looked up once per execution, so replacing the tool's policy mid-loop does not
            // affect the attempts already under way.
            var retryPolicy = GetRetryPolicy(toolName);
            var attempt = 0;
            Exception? lastException = null;

            // attempt runs from 0 to MaxRetryAttempts inclusive, so MaxRetryAttempts 3 allows the
            // first try plus three retries.
            while (attempt <= retryPolicy.MaxRetryAttempts)
            {
                try
                {
                    // 如果不是第一次尝试，计算延迟时间
                    if (attempt > 0)
                    {
                        // Only retries wait; with the default policy, attempts 1, 2 and 3 wait
                        // 500, 1000 and 2000 ms.
                        var delay = CalculateRetryDelay(attempt, retryPolicy);
                        _logger.LogInformation("工具 {0} 第 {1} 次重试，延迟 {2}ms", toolName, attempt, delay.TotalMilliseconds);
                        // Passing the token lets cancellation end the wait at once instead of
                        // after the full delay.
                        await Task.Delay(delay, cancellationToken);
                    }

                    // 执行工具
                    var result = await tool.ExecuteAsync(input, parameters, cancellationToken);

                    // 如果成功，返回结果
                    if (result.Success)
                    {
                        return result;
                    }

                    // 如果失败但不是可重试的错误，直接返回
                    if (attempt == retryPolicy.MaxRetryAttempts || !IsRetryableError(result.ErrorMessage))
                    {
                        // A failed result is retried only when attempts remain and its message
                        // matches IsRetryableError. For example, "connection timeout" on attempt 1
                        // of 3 is retried, while "bad input" is returned at once.
                        return result;
                    }

                    // 记录最后一次异常（从结果中创建异常）
                    lastException = new Exception(result.ErrorMessage);
                }
                catch (Exception ex) when (IsRetryableException(ex, retryPolicy) && attempt < retryPolicy.MaxRetryAttempts
                    && !cancellationToken.IsCancellationRequested)
                {
                    // The when filter lets a retryable exception on the final attempt fall through
                    // to the catch below, which returns an error result. The caller's own
                    // cancellation passes both catches and reaches ExecuteToolAsync.
                    lastException = ex;
                    // attempt is zero-based, so the first failure is logged as number 1.
                    _logger.LogWarning("工具 {0} 第 {1} 次执行失败，准备重试: {2}", toolName, attempt + 1, ex.Message);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // 不可重试的异常，直接返回错误结果
                    return CreateErrorResult(toolName, ex.Message);
                }

                // Only the retryable-result path and the retryable-exception catch reach here;
                // every other path has already returned or thrown.
                attempt++;
            }

            // 所有重试都失败了
            var finalErrorResult = CreateErrorResult(toolName, lastException?.Message ?? "执行失败");
            if (lastException != null)
            {
                _logger.LogError(lastException, "工具 {ToolName} 在 {Attempts} 次尝试后仍然失败", toolName, attempt);
            }
            else
            {
                _logger.LogError("工具 {ToolName} 在 {Attempts} 次尝试后仍然失败", toolName, attempt);
            }
            return finalErrorResult;
        }

        /// <summary>
        /// 分析工具之间的依赖关系，支持并行执行优化
        /// </summary>
        private List<ToolCall[]> AnalyzeDependencies(ToolCall[] toolCalls)
        {
            var batches = new List<ToolCall[]>();
            var remaining = new List<ToolCall>(toolCalls);
            // Holds tool names, not call instances, so a dependency counts as met once any call
            // with that name sits in an earlier batch.
            var completed = new HashSet<string>();

            while (remaining.Count > 0)
            {
                var currentBatch = new List<ToolCall>();

                // 找出依赖已全部完成的工具
                for (int i = remaining.Count - 1; i >= 0; i--)
                {
                    // Walking backwards lets RemoveAt(i) drop a call without shifting the indices
                    // still to be visited.
                    var toolCall = remaining[i];
                    // GetToolDependencies currently returns nothing, so every call lands in the
                    // first batch. Inserting at the front keeps the batch in the given order.
                    if (GetToolDependencies(toolCall).All(dep => completed.Contains(dep)))
                    {
                        currentBatch.Insert(0, toolCall);
                        remaining.RemoveAt(i);
                    }
                }

                // 没有可执行的工具时，将剩余工具全部放入当前批次
                if (currentBatch.Count == 0)
                {
                    _logger.LogWarning("检测到可能的依赖循环，将并行执行剩余工具");
                    // When a pass frees nothing, all remaining calls go into one batch. This makes
                    // the outer loop end even for circular dependencies or a dependency on a name
                    // that appears nowhere.
                    currentBatch.AddRange(remaining);
                    remaining.Clear();
                }

                if (currentBatch.Count > 0)
                {
                    batches.Add(currentBatch.ToArray());
                    foreach (var call in currentBatch)
                    {
                        // Names are marked complete only after the whole pass, so calls placed in
                        // the same pass never satisfy each other's dependencies.
                        completed.Add(call.ToolName);
                    }
                }
            }
            
            return batches;
        }

        /// <summary>
        /// 执行一批工具
        /// </summary>
        private async Task<ToolResult[]> ExecuteBatchAsync(ToolCall[] batch, CancellationToken cancellationToken)
        {
            var results = new ToolResult[batch.Length];
            
            for (int i = 0; i < batch.Length; i++)
            {
                // Each call gets a new placeholder input with UserId "system" and Command type, so
                // tools that read the input see these fixed values rather than a real user's.
                var toolCall = batch[i];
                // 创建临时UserInput
                var input = new UserInput
                {
                    Content = "临时输入",
                    UserId = "system",
                    Type = InputType.Command
                };
                // Each call goes through the full ExecuteToolAsync path of validation, retries,
                // statistics and events, and is awaited before the next one starts.
                results[i] = await ExecuteToolAsync(toolCall.ToolName, input, toolCall.Parameters, cancellationToken);
            }
            
            return results;
        }

        /// <summary>
        /// 并行执行一批工具
        /// </summary>
        private async Task<ToolResult[]> ExecuteBatchInParallelAsync(ToolCall[] batch, CancellationToken cancellationToken)
        {
            // Select is lazy, so the calls start when Task.WhenAll enumerates the sequence; each
            // call builds its own placeholder input.
            var tasks = batch.Select(async toolCall =>
            {
                // 创建临时UserInput
                var input = new UserInput
                {
                    Content = "临时输入",
                    UserId = "system",
                    Type = InputType.Command
                };
                return await ExecuteToolAsync(toolCall.ToolName, input, toolCall.Parameters, cancellationToken);
            });
            
            // Task.WhenAll returns results in the order of batch, whatever order the calls finish
            // in.
            return await Task.WhenAll(tasks);
        }

        /// <summary>
        /// 获取工具依赖（简化实现）
        /// </summary>
        private string[] GetToolDependencies(ToolCall toolCall)
        {
            return Array.Empty<string>();
        }

        /// <summary>
        /// 获取工具重试策略
        /// </summary>
        private RetryPolicy GetRetryPolicy(string toolName)
        {
            // Falls back to the shared default object when no override exists for the exact name.
            return _toolRetryPolicies.TryGetValue(toolName, out var policy) ? policy : _defaultRetryPolicy;
        }

        /// <summary>
        /// 计算重试延迟（指数退避）
        /// </summary>
        private TimeSpan CalculateRetryDelay(int attempt, RetryPolicy policy)
        {
            // Delay is BaseDelay × BackoffMultiplier^(attempt − 1). With the defaults, attempt 4
            // would be 500 × 8 = 4000 ms and attempt 5 would be 8000 ms, which the next line caps
            // at MaxDelay 5000 ms.
            var delay = TimeSpan.FromMilliseconds(
                policy.BaseDelay.TotalMilliseconds * Math.Pow(policy.BackoffMultiplier, attempt - 1));
            
            return delay > policy.MaxDelay ? policy.MaxDelay : delay;
        }

        /// <summary>
        /// 检查异常是否可重试
        /// </summary>
        private bool IsRetryableException(Exception exception, RetryPolicy policy)
        {
            // IsInstanceOfType also matches subclasses of a listed type. A policy left with
            // RetryPolicy's default empty RetryableExceptions retries no exceptions.
            return policy.RetryableExceptions.Any(exType => exType.IsInstanceOfType(exception));
        }

        /// <summary>
        /// 检查错误消息是否可重试
        /// </summary>
        private bool IsRetryableError(string errorMessage)
        {
            var retryableKeywords = new[] { "timeout", "网络", "连接", "temporary", "busy" };
            // Any keyword counts as a case-insensitive substring, so both "Request TIMEOUT" and
            // "server busy" make a failed result retryable.
            return retryableKeywords.Any(keyword => errorMessage.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 更新统计信息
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

                // 计算平均执行时间
                var totalMs = (_statistics.AverageExecutionTime.TotalMilliseconds * (_statistics.TotalExecutions - 1)) + executionTime.TotalMilliseconds;
                // Running mean: with an average of 100 ms after 2 runs and a third run of 400 ms,
                // the total is 100 × 2 + 400 = 600 ms, giving a new average of 200 ms.
                _statistics.AverageExecutionTime = TimeSpan.FromMilliseconds(totalMs / _statistics.TotalExecutions);

                // 更新工具执行计数
                if (_statistics.ToolExecutionCounts.ContainsKey(toolName))
                {
                    // Counted under the name the caller passed, for every execution that reached
                    // the retry stage, whether it succeeded or failed.
                    _statistics.ToolExecutionCounts[toolName]++;
                }
                else
                {
                    _statistics.ToolExecutionCounts[toolName] = 1;
                }

                _statistics.LastUpdated = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// 创建错误结果
        /// </summary>
        private ToolResult CreateErrorResult(string toolName, string errorMessage)
        {
            // ExecutionTime starts at zero; the cancel and exception paths in ExecuteToolAsync
            // overwrite it, while the early rejections keep zero.
            return new ToolResult
            {
                ToolName = toolName,
                Success = false,
                ErrorMessage = errorMessage,
                ExecutionTime = TimeSpan.Zero,
                IsCacheable = false
            };
        }

        #endregion
    }


    /// <summary>
    /// 重试策略配置
    /// </summary>
    public class RetryPolicy
    {
        /// <summary>
        /// 最大重试次数
        /// </summary>
        public int MaxRetryAttempts { get; set; } = 3;

        /// <summary>
        /// 基础延迟时间
        /// </summary>
        public TimeSpan BaseDelay { get; set; } = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// 最大延迟时间
        /// </summary>
        public TimeSpan MaxDelay { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// 退避乘数（用于指数退避）
        /// </summary>
        public double BackoffMultiplier { get; set; } = 2.0;

        /// <summary>
        /// 可重试的异常类型
        /// </summary>
        public Type[] RetryableExceptions { get; set; } = Array.Empty<Type>();
    }
}
