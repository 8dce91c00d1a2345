/*
 * Keeps in-memory per-tool timing and success statistics plus per-trace execution records, and
 * builds reports from them. Callers pair RecordExecutionStart and RecordExecutionComplete with the
 * same tool name and trace id: the start appends a Running entry to that trace's list, and the
 * completion closes the newest matching entry and folds the outcome into the tool's metrics. Trace
 * lists are plain lists guarded by one monitor lock, while metrics live in a concurrent dictionary
 * updated through AddOrUpdate. An hourly timer drops trace entries that started more than seven
 * days ago, and GeneratePerformanceReport combines a metrics snapshot, overall totals,
 * threshold-based issues and suggestions.
 */
using System.Collections.Concurrent;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具执行监控器
/// 负责监控和统计工具执行性能
/// </summary>
public class ToolExecutionMonitor
{
    private readonly IWslContainerdLogger _logger;
    
    // 性能统计存储
    private readonly ConcurrentDictionary<string, ToolPerformanceMetrics> _toolMetrics;
    /// <summary>
    /// Maps a trace id to every ExecutionTrace recorded under it, in start order; the lists
    /// themselves are not thread-safe, so reads and writes of them go through _lockObject.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<ExecutionTrace>> _executionTraces;
    /// <summary>
    /// Fires CleanupOldData on a thread-pool thread one hour after construction and then every
    /// hour, so cleanup can run at the same time as recording calls.
    /// </summary>
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// Single monitor shared by trace recording, trace reads, cleanup and Reset; metric updates in
    /// UpdatePerformanceMetrics do not take it.
    /// </summary>
    private readonly object _lockObject = new();

    public ToolExecutionMonitor(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _toolMetrics = new ConcurrentDictionary<string, ToolPerformanceMetrics>();
        _executionTraces = new ConcurrentDictionary<string, List<ExecutionTrace>>();
        
        // 每小时清理一次旧数据
        _cleanupTimer = new Timer(CleanupOldData, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
        
        _logger.LogInformation("工具执行监控器初始化完成");
    }

    /// <summary>
    /// 记录工具执行开始
    /// </summary>
    public void RecordExecutionStart(string toolName, string traceId, Dictionary<string, object?> parameters)
    {
        // The parameters dictionary is copied into a new one, so later adds or removals by the
        // caller do not change the recorded trace, though the value objects are still shared; a
        // null parameters argument makes the copy constructor throw before anything is stored.
        var trace = new ExecutionTrace
        {
            TraceId = traceId,
            ToolName = toolName,
            StartTime = DateTime.UtcNow,
            Parameters = new Dictionary<string, object?>(parameters),
            Status = ExecutionStatus.Running
        };

        // The list stored for a trace id is a plain List mutated inside AddOrUpdate, so appends
        // are serialized by the monitor lock rather than the dictionary; several tools may
        // share one trace id and each start appends its own entry.
        lock (_lockObject)
        {
            // The first start for a trace id stores a new one-element list; later starts under the
            // same id append to that list.
            _executionTraces.AddOrUpdate(traceId, new List<ExecutionTrace> { trace }, (key, existing) =>
            {
                existing.Add(trace);
                return existing;
            });
        }

        _logger.LogDebug("记录工具执行开始: {ToolName}, TraceId: {TraceId}", toolName, traceId);
    }

    /// <summary>
    /// 记录工具执行完成
    /// </summary>
    public void RecordExecutionComplete(string toolName, string traceId, bool success, TimeSpan executionTime, string? errorMessage = null)
    {
        // 更新执行跟踪
        lock (_lockObject)
        if (_executionTraces.TryGetValue(traceId, out var traces))
        {
            // LastOrDefault picks the most recent still-Running entry for this tool, so if one
            // tool is started twice under a trace, completions close them newest first. If the
            // trace id is unknown or no entry is Running, no trace changes, but the tool's metrics
            // are still updated below.
            var currentTrace = traces.LastOrDefault(t => t.ToolName == toolName && t.Status == ExecutionStatus.Running);
            if (currentTrace != null)
            {
                // EndTime comes from the clock here while ExecutionTime is the caller's measured
                // value, so EndTime minus StartTime need not equal ExecutionTime.
                currentTrace.EndTime = DateTime.UtcNow;
                currentTrace.ExecutionTime = executionTime;
                currentTrace.Status = success ? ExecutionStatus.Completed : ExecutionStatus.Failed;
                currentTrace.ErrorMessage = errorMessage;
            }
        }

        // 更新性能指标
        UpdatePerformanceMetrics(toolName, success, executionTime);

        _logger.LogDebug("记录工具执行完成: {ToolName}, TraceId: {TraceId}, Success: {Success}, Time: {ExecutionTime}ms",
            toolName, traceId, success, executionTime.TotalMilliseconds);
    }

    /// <summary>
    /// 获取工具性能指标
    /// </summary>
    public ToolPerformanceMetrics GetToolMetrics(string toolName)
    {
        // A known tool returns the live stored object, which keeps changing with later
        // completions; an unknown tool gets a fresh record that is not stored, with zero counts,
        // FailureRate 0 and MinExecutionTime left at TimeSpan.MaxValue.
        return _toolMetrics.TryGetValue(toolName, out var metrics) ? metrics : new ToolPerformanceMetrics { ToolName = toolName };
    }

    /// <summary>
    /// 获取所有工具性能指标
    /// </summary>
    public Dictionary<string, ToolPerformanceMetrics> GetAllToolMetrics()
    {
        // The new dictionary copies the current keys, but its values are the same metric objects
        // that later updates keep mutating.
        return new Dictionary<string, ToolPerformanceMetrics>(_toolMetrics);
    }

    /// <summary>
    /// 获取执行跟踪
    /// </summary>
    public List<ExecutionTrace> GetExecutionTrace(string traceId)
    {
        lock (_lockObject)
        {
            // Copies the list while holding the lock so the caller can enumerate it without racing
            // appends or cleanup; the ExecutionTrace objects inside are shared, not copied.
            return _executionTraces.TryGetValue(traceId, out var traces) ? new List<ExecutionTrace>(traces) : new List<ExecutionTrace>();
        }
    }

    /// <summary>
    /// 生成性能报告
    /// </summary>
    public PerformanceReport GeneratePerformanceReport()
    {
        // Each section reads _toolMetrics on its own, so if completions are recorded while the
        // report is built, the sections can reflect slightly different counts.
        var report = new PerformanceReport
        {
            GeneratedAt = DateTime.UtcNow,
            ToolMetrics = GetAllToolMetrics(),
            OverallStatistics = CalculateOverallStatistics(),
            PerformanceIssues = IdentifyPerformanceIssues(),
            OptimizationSuggestions = GenerateOptimizationSuggestions()
        };

        _logger.LogInformation("生成性能报告完成，包含 {ToolCount} 个工具的性能数据", report.ToolMetrics.Count);
        return report;
    }

    /// <summary>
    /// 获取慢工具列表
    /// </summary>
    public List<string> GetSlowTools(TimeSpan threshold)
    {
        // The comparison is strict, so a tool whose average equals the threshold is left out; the
        // order follows dictionary enumeration.
        return _toolMetrics.Where(kvp => kvp.Value.AverageExecutionTime > threshold)
                          .Select(kvp => kvp.Key)
                          .ToList();
    }

    /// <summary>
    /// 获取高失败率工具列表
    /// </summary>
    public List<string> GetHighFailureRateTools(double threshold = 0.1)
    {
        // Strictly greater than the threshold: with the default 0.1, one failure in 10 runs (0.1)
        // is not listed, two in 10 (0.2) is.
        return _toolMetrics.Where(kvp => kvp.Value.FailureRate > threshold)
                          .Select(kvp => kvp.Key)
                          .ToList();
    }

    /// <summary>
    /// 重置统计数据
    /// </summary>
    public void Reset()
    {
        // The lock excludes the cleanup timer and trace recording; metric updates do not take it
        // and can add entries during or just after the clear.
        lock (_lockObject)
        {
            _toolMetrics.Clear();
            _executionTraces.Clear();
        }
        _logger.LogInformation("工具执行监控数据已重置");
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Stops the hourly cleanup only; the collected metrics and traces stay in memory.
        _cleanupTimer?.Dispose();
    }

    /// <summary>
    /// Runs once per completion; the first result for a tool creates its record, later results
    /// mutate that same object.
    /// </summary>
    private void UpdatePerformanceMetrics(string toolName, bool success, TimeSpan executionTime)
    {
        // The first record seeds Min and Max with the first time, replacing the MaxValue and Zero
        // defaults, and sets the average to that time.
        _toolMetrics.AddOrUpdate(toolName, new ToolPerformanceMetrics
        {
            ToolName = toolName,
            TotalExecutions = 1,
            SuccessfulExecutions = success ? 1 : 0,
            FailedExecutions = success ? 0 : 1,
            TotalExecutionTime = executionTime,
            AverageExecutionTime = executionTime,
            MinExecutionTime = executionTime,
            MaxExecutionTime = executionTime,
            LastExecutionTime = DateTime.UtcNow
        }, (key, existing) =>
        {
            existing.TotalExecutions++;
            if (success) existing.SuccessfulExecutions++;
            else existing.FailedExecutions++;
            
            existing.TotalExecutionTime = existing.TotalExecutionTime + executionTime;
            // The average is recomputed from the running total, e.g. total 300 ms over 3 runs,
            // then a 500 ms run gives 800 ms / 4 = 200 ms.
            existing.AverageExecutionTime = TimeSpan.FromMilliseconds(
                existing.TotalExecutionTime.TotalMilliseconds / existing.TotalExecutions);
            
            // Both comparisons are strict, so an equal time leaves the bound unchanged.
            if (executionTime < existing.MinExecutionTime)
                existing.MinExecutionTime = executionTime;
            if (executionTime > existing.MaxExecutionTime)
                existing.MaxExecutionTime = executionTime;
            
            existing.LastExecutionTime = DateTime.UtcNow;
            
            return existing;
        });
    }

    private OverallStatistics CalculateOverallStatistics()
    {
        // Takes a list snapshot so every aggregate below is computed from the same set of records;
        // with no records, all counts are zero and all tool names are empty.
        var allMetrics = _toolMetrics.Values.ToList();
        if (!allMetrics.Any())
            return new OverallStatistics();

        // AverageExecutionTime is the unweighted mean of the per-tool averages: tool A at 100 ms
        // over 10 runs and tool B at 300 ms over 1 run give 200 ms. OrderBy is stable, so ties go
        // to the earlier record in enumeration order.
        return new OverallStatistics
        {
            TotalTools = allMetrics.Count,
            TotalExecutions = allMetrics.Sum(m => m.TotalExecutions),
            TotalSuccessfulExecutions = allMetrics.Sum(m => m.SuccessfulExecutions),
            TotalFailedExecutions = allMetrics.Sum(m => m.FailedExecutions),
            AverageExecutionTime = TimeSpan.FromMilliseconds(allMetrics.Average(m => m.AverageExecutionTime.TotalMilliseconds)),
            MostUsedTool = allMetrics.OrderByDescending(m => m.TotalExecutions).FirstOrDefault()?.ToolName ?? "",
            FastestTool = allMetrics.OrderBy(m => m.AverageExecutionTime).FirstOrDefault()?.ToolName ?? "",
            SlowestTool = allMetrics.OrderByDescending(m => m.AverageExecutionTime).FirstOrDefault()?.ToolName ?? ""
        };
    }

    private List<PerformanceIssue> IdentifyPerformanceIssues()
    {
        var issues = new List<PerformanceIssue>();

        foreach (var kvp in _toolMetrics)
        {
            // The name is taken from the record, which UpdatePerformanceMetrics sets to the same
            // string as the key.
            var toolName = kvp.Value.ToolName;
            var metrics = kvp.Value;

            // 高失败率
            if (metrics.FailureRate > 0.1)
            {
                // Failure rate above 0.1 is Medium and above 0.3 is High, e.g. 4 failures in 10
                // runs (0.4) gives High.
                issues.Add(new PerformanceIssue
                {
                    ToolName = toolName,
                    Type = PerformanceIssueType.HighFailureRate,
                    Severity = metrics.FailureRate > 0.3 ? IssueSeverity.High : IssueSeverity.Medium,
                    Description = $"工具 {toolName} 的失败率为 {metrics.FailureRate:P2}，超过阈值",
                    Recommendation = "检查工具实现和参数验证逻辑"
                });
            }

            // 执行时间过长
            if (metrics.AverageExecutionTime > TimeSpan.FromSeconds(10))
            {
                // Average above 10 s is Medium and above 30 s is High; both are strict
                // comparisons.
                issues.Add(new PerformanceIssue
                {
                    ToolName = toolName,
                    Type = PerformanceIssueType.SlowExecution,
                    Severity = metrics.AverageExecutionTime > TimeSpan.FromSeconds(30) ? IssueSeverity.High : IssueSeverity.Medium,
                    Description = $"工具 {toolName} 的平均执行时间为 {metrics.AverageExecutionTime.TotalSeconds:F2} 秒",
                    Recommendation = "考虑优化工具实现或使用缓存机制"
                });
            }

            // 执行时间波动过大
            if (metrics.MaxExecutionTime.TotalMilliseconds > metrics.MinExecutionTime.TotalMilliseconds * 10)
            {
                // Flags a tool whose slowest run is more than ten times its fastest, e.g. min 50
                // ms and max 600 ms. A single run never trips it because min equals max, but a
                // zero minimum makes any nonzero maximum trip it.
                issues.Add(new PerformanceIssue
                {
                    ToolName = toolName,
                    Type = PerformanceIssueType.HighVariance,
                    Severity = IssueSeverity.Low,
                    Description = $"工具 {toolName} 的执行时间波动较大",
                    Recommendation = "分析执行时间差异的原因，考虑添加重试机制"
                });
            }
        }

        return issues;
    }

    private List<OptimizationSuggestion> GenerateOptimizationSuggestions()
    {
        // At most two suggestions come out, each naming every matching tool joined with commas;
        // the thresholds here (5 s average, 0.15 failure rate) differ from the ones in
        // IdentifyPerformanceIssues.
        var suggestions = new List<OptimizationSuggestion>();

        // 基于性能数据生成优化建议
        var slowTools = GetSlowTools(TimeSpan.FromSeconds(5));
        if (slowTools.Any())
        {
            suggestions.Add(new OptimizationSuggestion
            {
                Type = OptimizationType.Performance,
                Priority = SuggestionPriority.High,
                Title = "优化慢速工具",
                Description = $"以下工具执行时间较长: {string.Join(", ", slowTools)}",
                Action = "考虑并行执行、缓存结果或优化算法"
            });
        }

        var highFailureRateTools = GetHighFailureRateTools(0.15);
        if (highFailureRateTools.Any())
        {
            suggestions.Add(new OptimizationSuggestion
            {
                Type = OptimizationType.Reliability,
                Priority = SuggestionPriority.High,
                Title = "提高工具可靠性",
                Description = $"以下工具失败率较高: {string.Join(", ", highFailureRateTools)}",
                Action = "加强错误处理、参数验证和重试机制"
            });
        }

        return suggestions;
    }

    /// <summary>
    /// Entries are aged by StartTime, so a trace still marked Running that started more than seven
    /// days ago is removed as well.
    /// </summary>
    private void CleanupOldData(object? state)
    {
        var cutoffTime = DateTime.UtcNow.AddDays(-7); // 保留最近7天的数据
        var removedCount = 0;

        lock (_lockObject)
        {
            // 清理旧的执行跟踪
            var tracesToRemove = new List<string>();
            foreach (var kvp in _executionTraces)
            {
                // RemoveAll edits the shared list under the same lock that guards appends from
                // RecordExecutionStart.
                kvp.Value.RemoveAll(trace => trace.StartTime < cutoffTime);
                // Trace ids whose lists end up empty are collected first and removed after the
                // loop, so the dictionary is not changed while it is being enumerated.
                if (kvp.Value.Count == 0)
                {
                    tracesToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in tracesToRemove)
            {
                _executionTraces.TryRemove(key, out _);
                // The count is of trace ids dropped entirely, not of individual entries removed
                // from lists that still hold newer ones.
                removedCount++;
            }
        }

        // Logged on every run, including when nothing was removed.
        _logger.LogInformation("清理了 {Count} 个过期的执行跟踪", removedCount);
    }
}

/// <summary>
/// 工具性能指标
/// </summary>
public class ToolPerformanceMetrics
{
    /// <summary>
    /// 工具名称
    /// </summary>
    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// 总执行次数
    /// </summary>
    public int TotalExecutions { get; set; }

    /// <summary>
    /// 成功执行次数
    /// </summary>
    public int SuccessfulExecutions { get; set; }

    /// <summary>
    /// 失败执行次数
    /// </summary>
    public int FailedExecutions { get; set; }

    /// <summary>
    /// 失败率
    /// </summary>
    public double FailureRate => TotalExecutions > 0 ? (double)FailedExecutions / TotalExecutions : 0;

    /// <summary>
    /// 总执行时间
    /// </summary>
    public TimeSpan TotalExecutionTime { get; set; }

    /// <summary>
    /// 平均执行时间
    /// </summary>
    public TimeSpan AverageExecutionTime { get; set; }

    /// <summary>
    /// 最小执行时间
    /// </summary>
    public TimeSpan MinExecutionTime { get; set; } = TimeSpan.MaxValue;

    /// <summary>
    /// 最大执行时间
    /// </summary>
    public TimeSpan MaxExecutionTime { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// 最后执行时间
    /// </summary>
    public DateTime LastExecutionTime { get; set; }
}

/// <summary>
/// 执行跟踪
/// </summary>
public class ExecutionTrace
{
    /// <summary>
    /// 追踪ID
    /// </summary>
    public string TraceId { get; set; } = string.Empty;

    /// <summary>
    /// 工具名称
    /// </summary>
    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// 执行时间
    /// </summary>
    public TimeSpan ExecutionTime { get; set; }

    /// <summary>
    /// 参数
    /// </summary>
    public Dictionary<string, object?> Parameters { get; set; } = new();

    /// <summary>
    /// 状态
    /// </summary>
    public ExecutionStatus Status { get; set; }

    /// <summary>
    /// 错误消息
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// 性能报告
/// </summary>
public class PerformanceReport
{
    /// <summary>
    /// 生成时间
    /// </summary>
    public DateTime GeneratedAt { get; set; }

    /// <summary>
    /// 工具性能指标
    /// </summary>
    public Dictionary<string, ToolPerformanceMetrics> ToolMetrics { get; set; } = new();

    /// <summary>
    /// 总体统计
    /// </summary>
    public OverallStatistics OverallStatistics { get; set; } = new();

    /// <summary>
    /// 性能问题
    /// </summary>
    public List<PerformanceIssue> PerformanceIssues { get; set; } = new();

    /// <summary>
    /// 优化建议
    /// </summary>
    public List<OptimizationSuggestion> OptimizationSuggestions { get; set; } = new();
}

/// <summary>
/// 总体统计
/// </summary>
public class OverallStatistics
{
    /// <summary>
    /// 工具总数
    /// </summary>
    public int TotalTools { get; set; }

    /// <summary>
    /// 总执行次数
    /// </summary>
    public int TotalExecutions { get; set; }

    /// <summary>
    /// 总成功次数
    /// </summary>
    public int TotalSuccessfulExecutions { get; set; }

    /// <summary>
    /// 总失败次数
    /// </summary>
    public int TotalFailedExecutions { get; set; }

    /// <summary>
    /// 平均执行时间
    /// </summary>
    public TimeSpan AverageExecutionTime { get; set; }

    /// <summary>
    /// 最常用工具
    /// </summary>
    public string MostUsedTool { get; set; } = string.Empty;

    /// <summary>
    /// 最快工具
    /// </summary>
    public string FastestTool { get; set; } = string.Empty;

    /// <summary>
    /// 最慢工具
    /// </summary>
    public string SlowestTool { get; set; } = string.Empty;
}

/// <summary>
/// 性能问题
/// </summary>
public class PerformanceIssue
{
    /// <summary>
    /// 工具名称
    /// </summary>
    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// 问题类型
    /// </summary>
    public PerformanceIssueType Type { get; set; }

    /// <summary>
    /// 严重程度
    /// </summary>
    public IssueSeverity Severity { get; set; }

    /// <summary>
    /// 描述
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 建议
    /// </summary>
    public string Recommendation { get; set; } = string.Empty;
}

/// <summary>
/// 优化建议
/// </summary>
public class OptimizationSuggestion
{
    /// <summary>
    /// 优化类型
    /// </summary>
    public OptimizationType Type { get; set; }

    /// <summary>
    /// 优先级
    /// </summary>
    public SuggestionPriority Priority { get; set; }

    /// <summary>
    /// 标题
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// 描述
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 具体操作
    /// </summary>
    public string Action { get; set; } = string.Empty;
}
