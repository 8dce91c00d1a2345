/*
 * Turns a performance report into an ordered optimization plan and then runs such a plan,
 * measuring performance before and after. AnalyzeAndOptimizeAsync compares each operation's
 * statistics and the resource usage with the current thresholds. It emits strategies with fixed
 * parameters and execution orders, estimates a capped expected improvement and sorts the list.
 * ExecuteOptimizationAsync takes a report from the monitor, dispatches each enabled strategy by
 * type, waits, takes a second report and derives the actual improvement from the two. The
 * thresholds and an auto-optimization flag are instance state set through separate methods, and
 * only the flag is guarded by a lock.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Sydario.Memory.Performance;

/// <summary>
/// 记忆系统性能优化器实现
/// </summary>
public class MemoryPerformanceOptimizer : IMemoryPerformanceOptimizer
{
    private readonly ILogger<MemoryPerformanceOptimizer> _logger;
    /// <summary>
    /// Source of the before and after reports in ExecuteOptimizationAsync; the analysis path does
    /// not use it and works only from the report passed in.
    /// </summary>
    private readonly IMemoryPerformanceMonitor _performanceMonitor;
    /// <summary>
    /// Read and written only under _lockObject; GetOptimizationStatusAsync reports it as InProgress
    /// when true and Pending when false.
    /// </summary>
    private bool _autoOptimizationEnabled = false;
    /// <summary>
    /// Starts with the OptimizationThresholds defaults (1000 ms, 0.05 error rate, 0.8 memory, 0.7
    /// hit rate, 100 operations per second) and is replaced as a whole by
    /// SetOptimizationThresholds; each analysis reads whichever object is current.
    /// </summary>
    private OptimizationThresholds _thresholds = new();
    /// <summary>
    /// Guards only _autoOptimizationEnabled.
    /// </summary>
    private readonly object _lockObject = new();

    public MemoryPerformanceOptimizer(
        ILogger<MemoryPerformanceOptimizer> logger,
        IMemoryPerformanceMonitor performanceMonitor)
    {
        // Both dependencies are required, so a null argument fails at construction rather than at
        // first use.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _performanceMonitor = performanceMonitor ?? throw new ArgumentNullException(nameof(performanceMonitor));
    }

    /// <inheritdoc />
    public Task<OptimizationPlan> AnalyzeAndOptimizeAsync(
        PerformanceReport report,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("开始分析性能报告并生成优化计划");

        // Priority and risk come from the report alone, before any strategy exists; the
        // five-minute estimate is fixed and does not depend on how many strategies follow.
        var plan = new OptimizationPlan
        {
            Target = "记忆系统性能优化",
            Priority = DeterminePriority(report),
            Risk = AssessRisk(report),
            EstimatedExecutionTime = TimeSpan.FromMinutes(5)
        };

        // 分析操作性能
        foreach (var operationStats in report.OperationStatistics.Values)
        {
            // Each operation can add zero to four strategies, so a report with several slow
            // operations yields repeated strategies of the same type, one per operation.
            var strategies = AnalyzeOperationPerformance(operationStats);
            plan.Strategies.AddRange(strategies);
        }

        // 分析资源使用情况
        var resourceStrategies = AnalyzeResourceUsage(report.ResourceUsage);
        // Resource strategies are not tied to an operation and add at most one memory and one
        // cache strategy. They are added before the expected improvement is computed, so their
        // gains count. The list is then sorted by ExecutionOrder 1 to 6. Because the strategies
        // built here pair each order value with one type, the secondary priority key only meets
        // ties of equal type, and the stable LINQ sort keeps the per-operation insertion order.
        plan.Strategies.AddRange(resourceStrategies);

        // 计算预期改进
        plan.ExpectedImprovement = CalculateExpectedImprovement(plan.Strategies);

        // 按优先级排序策略
        plan.Strategies = plan.Strategies
            .OrderBy(s => s.ExecutionOrder)
            .ThenByDescending(s => GetStrategyPriority(s.Type))
            .ToList();

        _logger.LogInformation("优化计划生成完成，包含 {StrategyCount} 个策略", plan.Strategies.Count);

        // Runs synchronously and returns an already completed task; the cancellation token is not
        // observed.
        return Task.FromResult(plan);
    }

    /// <inheritdoc />
    public async Task<OptimizationResult> ExecuteOptimizationAsync(
        OptimizationPlan plan,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("开始执行优化计划: {PlanId}", plan.PlanId);

        // The result starts as InProgress; only the Cancelled, Completed and Failed branches below
        // change it, and CompletedAt is set in the finally block on every path.
        var result = new OptimizationResult
        {
            PlanId = plan.PlanId,
            StartedAt = DateTime.UtcNow,
            Status = OptimizationStatus.InProgress
        };

        // The outer catch covers the monitor calls and the post-loop delay. If either throws,
        // including an OperationCanceledException from the cancelled delay, the status becomes
        // Failed, and any metrics not yet taken keep their default values.
        try
        {
            // 获取优化前的性能指标
            var beforeReport = await _performanceMonitor.GetPerformanceReportAsync(cancellationToken);
            // The before snapshot is taken once, ahead of all strategies, so the strategies are
            // measured together rather than one by one.
            result.PerformanceComparison.Before = ExtractMetrics(beforeReport);

            // 执行优化策略
            foreach (var strategy in plan.Strategies.Where(s => s.Enabled))
            {
                // Cancellation is checked between strategies; strategies already run stay in
                // ExecutedStrategies, and the after snapshot and actual improvement are skipped.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Status = OptimizationStatus.Cancelled;
                    break;
                }

                // A failing strategy is logged and recorded in Errors but does not stop the loop,
                // so the remaining strategies still run and the plan can end Completed with errors
                // listed.
                try
                {
                    // If the token is cancelled during a strategy, its delay throws
                    // OperationCanceledException, which the catch below records as an error. The
                    // next pass then sees the request and marks the result Cancelled. If it was
                    // the last strategy, the later one-second delay throws instead and the result
                    // ends Failed.
                    await ExecuteStrategyAsync(strategy, cancellationToken);
                    // Only strategies that finished without throwing are added.
                    result.ExecutedStrategies.Add(strategy);
                    _logger.LogDebug("策略执行成功: {StrategyType}", strategy.Type);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "策略执行失败: {StrategyType}", strategy.Type);
                    result.Errors.Add($"策略 {strategy.Type} 执行失败: {ex.Message}");
                }
            }

            // Only a run that was not cancelled compares snapshots; the one-second wait gives the
            // changes time to show up in the second report.
            if (result.Status != OptimizationStatus.Cancelled)
            {
                // 等待一段时间让优化生效
                await Task.Delay(1000, cancellationToken);

                // 获取优化后的性能指标
                var afterReport = await _performanceMonitor.GetPerformanceReportAsync(cancellationToken);
                result.PerformanceComparison.After = ExtractMetrics(afterReport);

                // 计算实际改进
                result.ActualImprovement = CalculateActualImprovement(result.PerformanceComparison);
                // Completed is set even when some strategies failed, so callers must inspect
                // Errors to tell a full run from a partial one.
                result.Status = OptimizationStatus.Completed;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "优化计划执行失败: {PlanId}", plan.PlanId);
            result.Status = OptimizationStatus.Failed;
            result.Errors.Add($"优化计划执行失败: {ex.Message}");
        }
        finally
        {
            result.CompletedAt = DateTime.UtcNow;
        }

        _logger.LogInformation("优化计划执行完成: {PlanId}, 状态: {Status}", plan.PlanId, result.Status);
        return result;
    }

    /// <inheritdoc />
    public Task<OptimizationStatus> GetOptimizationStatusAsync(CancellationToken cancellationToken = default)
    {
        // The status reflects only the auto-optimization flag, not any plan run through
        // ExecuteOptimizationAsync: enabled gives InProgress, disabled gives Pending.
        lock (_lockObject)
        {
            return Task.FromResult(_autoOptimizationEnabled ? OptimizationStatus.InProgress : OptimizationStatus.Pending);
        }
    }

    /// <inheritdoc />
    public void SetAutoOptimization(bool enabled)
    {
        // The flag is written under the same lock that GetOptimizationStatusAsync reads it with;
        // the log call stays outside the lock.
        lock (_lockObject)
        {
            _autoOptimizationEnabled = enabled;
        }
        
        _logger.LogInformation("自动优化已{Status}", enabled ? "启用" : "禁用");
    }

    /// <inheritdoc />
    public void SetOptimizationThresholds(OptimizationThresholds thresholds)
    {
        // A null argument throws and leaves the previous thresholds in place; a new object takes
        // effect at the next AnalyzeAndOptimizeAsync call.
        _thresholds = thresholds ?? throw new ArgumentNullException(nameof(thresholds));
        _logger.LogInformation("优化阈值已更新");
    }

    /// <summary>
    /// 分析操作性能并生成优化策略
    /// </summary>
    private List<OptimizationStrategy> AnalyzeOperationPerformance(PerformanceStatistics stats)
    {
        // The three checks are independent, so one operation can yield all four strategies. For
        // example, an operation averaging 1500 ms with success rate 0.9 and 50 operations per
        // second, under the default thresholds, yields cache, query, cleanup and parallel
        // strategies.
        var strategies = new List<OptimizationStrategy>();

        // 分析响应时间
        if (stats.AverageResponseTimeMs > _thresholds.ResponseTimeThresholdMs)
        {
            // A slow average response adds both a cache and a query strategy, orders 1 and 2, each
            // carrying the operation type in its parameters.
            strategies.Add(new OptimizationStrategy
            {
                Type = OptimizationStrategyType.CacheOptimization,
                Description = $"优化 {stats.OperationType} 操作的缓存策略",
                ExecutionOrder = 1,
                Parameters = new Dictionary<string, object>
                {
                    ["operationType"] = stats.OperationType,
                    ["cacheSize"] = 1000,
                    ["expirationTime"] = TimeSpan.FromMinutes(30)
                }
            });

            strategies.Add(new OptimizationStrategy
            {
                Type = OptimizationStrategyType.QueryOptimization,
                Description = $"优化 {stats.OperationType} 操作的查询性能",
                ExecutionOrder = 2,
                Parameters = new Dictionary<string, object>
                {
                    ["operationType"] = stats.OperationType,
                    ["batchSize"] = 100
                }
            });
        }

        // 分析错误率
        if (stats.SuccessRate < (1 - _thresholds.ErrorRateThreshold))
        {
            // SuccessRate is compared against one minus the error-rate threshold. With the default
            // 0.05, an operation at 0.94 qualifies and one at 0.96 does not.
            strategies.Add(new OptimizationStrategy
            {
                Type = OptimizationStrategyType.Cleanup,
                Description = $"清理 {stats.OperationType} 操作中的错误数据",
                ExecutionOrder = 3,
                Parameters = new Dictionary<string, object>
                {
                    ["operationType"] = stats.OperationType,
                    ["cleanupThreshold"] = 0.1
                }
            });
        }

        // 分析吞吐量
        if (stats.OperationsPerSecond < _thresholds.ThroughputThreshold)
        {
            // The test is strict, so an operation exactly at the throughput threshold gets no
            // parallel processing strategy.
            strategies.Add(new OptimizationStrategy
            {
                Type = OptimizationStrategyType.ParallelProcessing,
                Description = $"为 {stats.OperationType} 操作启用并行处理",
                ExecutionOrder = 4,
                Parameters = new Dictionary<string, object>
                {
                    ["operationType"] = stats.OperationType,
                    ["maxConcurrency"] = 4
                }
            });
        }

        return strategies;
    }

    /// <summary>
    /// 分析资源使用情况并生成优化策略
    /// </summary>
    private List<OptimizationStrategy> AnalyzeResourceUsage(SystemResourceUsage usage)
    {
        var strategies = new List<OptimizationStrategy>();

        // 分析内存使用
        if (usage.MemoryUsagePercent > _thresholds.MemoryUsageThreshold * 100)
        {
            // Memory usage is compared as a percentage while the threshold is a fraction, hence
            // the multiplication by 100: the default 0.8 means usage above 80 percent triggers
            // this strategy.
            strategies.Add(new OptimizationStrategy
            {
                Type = OptimizationStrategyType.MemoryOptimization,
                Description = "优化内存使用",
                ExecutionOrder = 5,
                Parameters = new Dictionary<string, object>
                {
                    ["targetMemoryUsage"] = 0.7,
                    ["cleanupInterval"] = TimeSpan.FromMinutes(10)
                }
            });
        }

        // 分析缓存命中率
        if (usage.CacheHitRate < _thresholds.CacheHitRateThreshold)
        {
            // Hit rate is compared directly with the fractional threshold, so under the default
            // 0.7 a hit rate of 0.65 adds this strategy. Its order 6 places it after every
            // operation-level strategy.
            strategies.Add(new OptimizationStrategy
            {
                Type = OptimizationStrategyType.CacheOptimization,
                Description = "提高缓存命中率",
                ExecutionOrder = 6,
                Parameters = new Dictionary<string, object>
                {
                    ["targetHitRate"] = 0.8,
                    ["preloadEnabled"] = true
                }
            });
        }

        return strategies;
    }

    /// <summary>
    /// 执行优化策略
    /// </summary>
    private async Task ExecuteStrategyAsync(OptimizationStrategy strategy, CancellationToken cancellationToken)
    {
        // Dispatches on type to one handler per known type. An unrecognized type is logged as a
        // warning and returns normally, so the caller counts it as executed.
        switch (strategy.Type)
        {
            case OptimizationStrategyType.CacheOptimization:
                await ExecuteCacheOptimizationAsync(strategy, cancellationToken);
                break;
            case OptimizationStrategyType.QueryOptimization:
                await ExecuteQueryOptimizationAsync(strategy, cancellationToken);
                break;
            case OptimizationStrategyType.MemoryOptimization:
                await ExecuteMemoryOptimizationAsync(strategy, cancellationToken);
                break;
            case OptimizationStrategyType.Cleanup:
                await ExecuteCleanupAsync(strategy, cancellationToken);
                break;
            case OptimizationStrategyType.ParallelProcessing:
                await ExecuteParallelProcessingAsync(strategy, cancellationToken);
                break;
            default:
                _logger.LogWarning("未知的优化策略类型: {StrategyType}", strategy.Type);
                break;
        }
    }

    /// <summary>
    /// 执行缓存优化
    /// </summary>
    private async Task ExecuteCacheOptimizationAsync(OptimizationStrategy strategy, CancellationToken cancellationToken)
    {
        // Each handler logs and waits 100 ms. The wait observes the token, so cancellation
        // surfaces in ExecuteOptimizationAsync as an OperationCanceledException.
        _logger.LogDebug("执行缓存优化策略");
        await Task.Delay(100, cancellationToken); // 模拟优化执行
    }

    /// <summary>
    /// 执行查询优化
    /// </summary>
    private async Task ExecuteQueryOptimizationAsync(OptimizationStrategy strategy, CancellationToken cancellationToken)
    {
        _logger.LogDebug("执行查询优化策略");
        await Task.Delay(100, cancellationToken); // 模拟优化执行
    }

    /// <summary>
    /// 执行内存优化
    /// </summary>
    private async Task ExecuteMemoryOptimizationAsync(OptimizationStrategy strategy, CancellationToken cancellationToken)
    {
        _logger.LogDebug("执行内存优化策略");
        await Task.Delay(100, cancellationToken); // 模拟优化执行
    }

    /// <summary>
    /// 执行清理优化
    /// </summary>
    private async Task ExecuteCleanupAsync(OptimizationStrategy strategy, CancellationToken cancellationToken)
    {
        _logger.LogDebug("执行清理策略");
        await Task.Delay(100, cancellationToken); // 模拟优化执行
    }

    /// <summary>
    /// 执行并行处理优化
    /// </summary>
    private async Task ExecuteParallelProcessingAsync(OptimizationStrategy strategy, CancellationToken cancellationToken)
    {
        _logger.LogDebug("执行并行处理优化策略");
        await Task.Delay(100, cancellationToken); // 模拟优化执行
    }

    /// <summary>
    /// 确定优化优先级
    /// </summary>
    private OptimizationPriority DeterminePriority(PerformanceReport report)
    {
        // Only critical and error warnings are counted; other severities do not affect priority.
        var criticalWarnings = report.Warnings.Count(w => w.Severity == PerformanceSeverity.Critical);
        var errorWarnings = report.Warnings.Count(w => w.Severity == PerformanceSeverity.Error);

        // Checks run from most to least severe: any critical warning gives Critical, three or more
        // error warnings give High, one or two give Medium, and none gives Low. For example, two
        // error warnings and no critical ones yield Medium.
        if (criticalWarnings > 0)
            return OptimizationPriority.Critical;
        if (errorWarnings > 2)
            return OptimizationPriority.High;
        if (errorWarnings > 0)
            return OptimizationPriority.Medium;

        return OptimizationPriority.Low;
    }

    /// <summary>
    /// 评估优化风险
    /// </summary>
    private OptimizationRisk AssessRisk(PerformanceReport report)
    {
        // Risk is graded on the overall success rate with strict bounds: 0.4 gives Critical, 0.7
        // gives High, 0.9 gives Medium, and 0.95 or above gives Low.
        var successRate = report.Overall.SuccessRate;
        
        if (successRate < 0.5)
            return OptimizationRisk.Critical;
        if (successRate < 0.8)
            return OptimizationRisk.High;
        if (successRate < 0.95)
            return OptimizationRisk.Medium;
        
        return OptimizationRisk.Low;
    }

    /// <summary>
    /// 计算预期改进
    /// </summary>
    private OptimizationImprovement CalculateExpectedImprovement(List<OptimizationStrategy> strategies)
    {
        // Each strategy adds fixed percentages for its type, types not listed add nothing, and
        // each total is then capped. For example, two slow operations add two cache and two query
        // strategies. That gives response time 100, capped to 50, throughput 50, and cache hit
        // rate 30, capped to 25.
        var improvement = new OptimizationImprovement();

        foreach (var strategy in strategies)
        {
            switch (strategy.Type)
            {
                case OptimizationStrategyType.CacheOptimization:
                    improvement.ResponseTimeImprovementPercent += 20;
                    improvement.CacheHitRateImprovementPercent += 15;
                    break;
                case OptimizationStrategyType.QueryOptimization:
                    improvement.ResponseTimeImprovementPercent += 30;
                    improvement.ThroughputImprovementPercent += 25;
                    break;
                case OptimizationStrategyType.MemoryOptimization:
                    improvement.MemoryUsageImprovementPercent += 20;
                    break;
                case OptimizationStrategyType.Cleanup:
                    improvement.ErrorRateImprovementPercent += 10;
                    break;
                case OptimizationStrategyType.ParallelProcessing:
                    improvement.ThroughputImprovementPercent += 40;
                    break;
            }
        }

        // 限制改进百分比在合理范围内
        improvement.ResponseTimeImprovementPercent = Math.Min(improvement.ResponseTimeImprovementPercent, 50);
        improvement.ThroughputImprovementPercent = Math.Min(improvement.ThroughputImprovementPercent, 50);
        improvement.MemoryUsageImprovementPercent = Math.Min(improvement.MemoryUsageImprovementPercent, 30);
        improvement.ErrorRateImprovementPercent = Math.Min(improvement.ErrorRateImprovementPercent, 20);
        improvement.CacheHitRateImprovementPercent = Math.Min(improvement.CacheHitRateImprovementPercent, 25);

        return improvement;
    }

    /// <summary>
    /// 计算实际改进
    /// </summary>
    private OptimizationImprovement CalculateActualImprovement(PerformanceComparison comparison)
    {
        // Response time, error rate and memory are better when lower, so they pass (before,
        // after). Throughput and cache hit rate are better when higher, so they pass (before,
        // after) and the sign is flipped, keeping the before value as the base. For example,
        // throughput 80 then 100 gives (100 - 80) / 80 * 100 = 25.
        return new OptimizationImprovement
        {
            ResponseTimeImprovementPercent = CalculateImprovementPercent(
                comparison.Before.AverageResponseTimeMs, comparison.After.AverageResponseTimeMs),
            ThroughputImprovementPercent = -CalculateImprovementPercent(
                comparison.Before.Throughput, comparison.After.Throughput),
            ErrorRateImprovementPercent = CalculateImprovementPercent(
                comparison.Before.ErrorRate, comparison.After.ErrorRate),
            MemoryUsageImprovementPercent = CalculateImprovementPercent(
                comparison.Before.MemoryUsageBytes, comparison.After.MemoryUsageBytes),
            CacheHitRateImprovementPercent = -CalculateImprovementPercent(
                comparison.Before.CacheHitRate, comparison.After.CacheHitRate)
        };
    }

    /// <summary>
    /// 计算改进百分比
    /// </summary>
    private double CalculateImprovementPercent(double before, double after)
    {
        // A zero before value would divide by zero, so it is reported as no change. Otherwise the
        // result is the drop relative to before: 200 ms then 150 ms gives (200 - 150) / 200 * 100
        // = 25, and a rise gives a negative value.
        if (before == 0) return 0;
        return ((before - after) / before) * 100;
    }

    /// <summary>
    /// 从性能报告中提取指标
    /// </summary>
    private PerformanceMetrics ExtractMetrics(PerformanceReport report)
    {
        // Error rate is derived as one minus the overall success rate, so 0.97 success becomes
        // 0.03. Memory, cache hit rate and CPU come from the resource usage section; CPU is
        // captured but not compared in CalculateActualImprovement.
        return new PerformanceMetrics
        {
            AverageResponseTimeMs = report.Overall.AverageResponseTimeMs,
            Throughput = report.Overall.OperationsPerSecond,
            ErrorRate = 1 - report.Overall.SuccessRate,
            MemoryUsageBytes = report.ResourceUsage.MemoryUsageBytes,
            CacheHitRate = report.ResourceUsage.CacheHitRate,
            CpuUsagePercent = report.ResourceUsage.CpuUsagePercent
        };
    }

    /// <summary>
    /// 获取策略优先级
    /// </summary>
    private int GetStrategyPriority(OptimizationStrategyType type)
    {
        // Used only as the descending secondary sort key, so a higher number runs earlier among
        // strategies with the same ExecutionOrder; any type not listed gets 6 and would come
        // first.
        return type switch
        {
            OptimizationStrategyType.CacheOptimization => 2,
            OptimizationStrategyType.QueryOptimization => 3,
            OptimizationStrategyType.MemoryOptimization => 4,
            OptimizationStrategyType.ParallelProcessing => 5,
            OptimizationStrategyType.Cleanup => 1,
            _ => 6
        };
    }
}

/// <summary>
/// 优化计划
/// </summary>
public class OptimizationPlan
{
    /// <summary>
    /// 计划唯一标识符
    /// </summary>
    public string PlanId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 优化目标
    /// </summary>
    public string Target { get; set; } = string.Empty;

    /// <summary>
    /// 优化策略列表
    /// </summary>
    public List<OptimizationStrategy> Strategies { get; set; } = new();

    /// <summary>
    /// 优化优先级
    /// </summary>
    public OptimizationPriority Priority { get; set; }

    /// <summary>
    /// 优化风险
    /// </summary>
    public OptimizationRisk Risk { get; set; }

    /// <summary>
    /// 预计执行时间
    /// </summary>
    public TimeSpan EstimatedExecutionTime { get; set; }

    /// <summary>
    /// 预期改进
    /// </summary>
    public OptimizationImprovement ExpectedImprovement { get; set; } = new();
}

/// <summary>
/// 优化改进
/// </summary>
public class OptimizationImprovement
{
    /// <summary>
    /// 响应时间改进百分比
    /// </summary>
    public double ResponseTimeImprovementPercent { get; set; }

    /// <summary>
    /// 吞吐量改进百分比
    /// </summary>
    public double ThroughputImprovementPercent { get; set; }

    /// <summary>
    /// 内存使用改进百分比
    /// </summary>
    public double MemoryUsageImprovementPercent { get; set; }

    /// <summary>
    /// 错误率改进百分比
    /// </summary>
    public double ErrorRateImprovementPercent { get; set; }

    /// <summary>
    /// 缓存命中率改进百分比
    /// </summary>
    public double CacheHitRateImprovementPercent { get; set; }
}

/// <summary>
/// 优化结果
/// </summary>
public class OptimizationResult
{
    /// <summary>
    /// 结果唯一标识符
    /// </summary>
    public string ResultId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// 优化计划ID
    /// </summary>
    public string PlanId { get; set; } = string.Empty;

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartedAt { get; set; }

    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime CompletedAt { get; set; }

    /// <summary>
    /// 优化状态
    /// </summary>
    public OptimizationStatus Status { get; set; }

    /// <summary>
    /// 实际改进
    /// </summary>
    public OptimizationImprovement ActualImprovement { get; set; } = new();

    /// <summary>
    /// 已执行的策略
    /// </summary>
    public List<OptimizationStrategy> ExecutedStrategies { get; set; } = new();

    /// <summary>
    /// 错误列表
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// 警告列表
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// 性能对比
    /// </summary>
    public PerformanceComparison PerformanceComparison { get; set; } = new();
}

/// <summary>
/// 优化阈值
/// </summary>
public class OptimizationThresholds
{
    /// <summary>
    /// 响应时间阈值（毫秒）
    /// </summary>
    public double ResponseTimeThresholdMs { get; set; } = 1000;

    /// <summary>
    /// 错误率阈值
    /// </summary>
    public double ErrorRateThreshold { get; set; } = 0.05;

    /// <summary>
    /// 内存使用阈值（百分比）
    /// </summary>
    public double MemoryUsageThreshold { get; set; } = 0.8;

    /// <summary>
    /// 缓存命中率阈值
    /// </summary>
    public double CacheHitRateThreshold { get; set; } = 0.7;

    /// <summary>
    /// 吞吐量阈值（每秒操作数）
    /// </summary>
    public double ThroughputThreshold { get; set; } = 100;

    /// <summary>
    /// 自动优化间隔
    /// </summary>
    public TimeSpan AutoOptimizationInterval { get; set; } = TimeSpan.FromMinutes(30);
}

/// <summary>
/// 性能对比
/// </summary>
public class PerformanceComparison
{
    /// <summary>
    /// 优化前指标
    /// </summary>
    public PerformanceMetrics Before { get; set; } = new();

    /// <summary>
    /// 优化后指标
    /// </summary>
    public PerformanceMetrics After { get; set; } = new();

    /// <summary>
    /// 改进指标
    /// </summary>
    public PerformanceMetrics Improvement { get; set; } = new();
}
