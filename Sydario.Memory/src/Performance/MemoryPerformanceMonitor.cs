/*
 * Collects timing and outcome statistics per operation type, either by pairing StartOperation and
 * EndOperation calls through a stopwatch keyed by operation id, or by recording a measured
 * duration directly with RecordOperation. Each sample updates one live statistics object per type
 * under a single lock: counts, min, max, running average, estimated percentiles, throughput, a
 * response-time bucket histogram and an exception-type histogram. Readers take the same lock and
 * receive copies, so callers never hold the live objects. A report combines an aggregate across
 * types with per-type copies, then derives recommendations and warnings from fixed thresholds
 * after the lock is released. ResetStatistics drops all statistics and in-flight trackers and
 * restarts the report period.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Sydario.Memory.Performance;

/// <summary>
/// 内存性能监控器实现
/// </summary>
public class MemoryPerformanceMonitor : IMemoryPerformanceMonitor
{
    /// <summary>
    /// 操作跟踪器
    /// </summary>
    private class OperationTracker
    {
        public DateTime StartTime { get; set; }
        public string OperationType { get; set; } = string.Empty;
        public string OperationId { get; set; } = string.Empty;
        /// <summary>
        /// Duration comes from this stopwatch's Elapsed rather than from the wall-clock StartTime,
        /// so system clock changes do not affect measured durations.
        /// </summary>
        public Stopwatch Stopwatch { get; set; } = new();
    }

    private readonly ILogger<MemoryPerformanceMonitor> _logger;
    /// <summary>
    /// In-flight trackers are keyed by operation id alone, so the same id used under two operation
    /// types refers to one tracker.
    /// </summary>
    private readonly ConcurrentDictionary<string, OperationTracker> _activeOperations;
    /// <summary>
    /// Holds one live statistics object per operation type; entries are only mutated while holding
    /// _lockObject.
    /// </summary>
    private readonly ConcurrentDictionary<string, PerformanceStatistics> _statistics;
    /// <summary>
    /// Serialises every update and read of the statistics objects, so a reader never sees a
    /// half-applied sample.
    /// </summary>
    private readonly object _lockObject = new();
    /// <summary>
    /// Marks the start of the report period; it is replaced by ResetStatistics.
    /// </summary>
    private DateTime _startTime = DateTime.UtcNow;

    public MemoryPerformanceMonitor(ILogger<MemoryPerformanceMonitor> logger)
    {
        // A missing logger fails here, at construction, rather than at the first log call.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _activeOperations = new ConcurrentDictionary<string, OperationTracker>();
        _statistics = new ConcurrentDictionary<string, PerformanceStatistics>();
    }

    /// <inheritdoc/>
    public void StartOperation(string operationType, string operationId)
    {
        if (string.IsNullOrEmpty(operationType))
            throw new ArgumentException("Operation type cannot be null or empty", nameof(operationType));
        
        if (string.IsNullOrEmpty(operationId))
            throw new ArgumentException("Operation ID cannot be null or empty", nameof(operationId));

        // The stopwatch starts here, so time spent on validation before this point is excluded
        // from the duration.
        var tracker = new OperationTracker
        {
            OperationType = operationType,
            OperationId = operationId,
            StartTime = DateTime.UtcNow,
            Stopwatch = Stopwatch.StartNew()
        };

        // If a tracker with this id is already active, TryAdd keeps the existing one and this new
        // tracker is discarded, yet the debug log below still runs.
        _activeOperations.TryAdd(operationId, tracker);
        
        _logger.LogDebug("开始操作: {OperationType} - {OperationId}", operationType, operationId);
    }

    /// <inheritdoc/>
    public void EndOperation(string operationType, string operationId, bool success = true)
    {
        if (string.IsNullOrEmpty(operationType))
            throw new ArgumentException("Operation type cannot be null or empty", nameof(operationType));
        
        if (string.IsNullOrEmpty(operationId))
            throw new ArgumentException("Operation ID cannot be null or empty", nameof(operationId));

        // Removal by id means each tracker ends at most once: a second EndOperation with the same
        // id, or one after ResetStatistics, finds nothing and only logs a warning.
        if (_activeOperations.TryRemove(operationId, out var tracker))
        {
            tracker.Stopwatch.Stop();
            var duration = tracker.Stopwatch.Elapsed;

            // The sample is recorded under the operationType argument, not the type stored in the
            // tracker, so the two must match for the duration to reach the intended entry.
            RecordOperation(operationType, duration, success);
            
            _logger.LogDebug("完成操作: {OperationType} - {OperationId}, 耗时: {Duration}ms, 成功: {Success}",
                operationType, operationId, duration.TotalMilliseconds, success);
        }
        else
        {
            _logger.LogWarning("未找到操作跟踪器: {OperationType} - {OperationId}", operationType, operationId);
        }
    }

    /// <inheritdoc/>
    public void RecordOperation(string operationType, TimeSpan duration, bool success = true, 
        object? metadata = null)
    {
        if (string.IsNullOrEmpty(operationType))
            throw new ArgumentException("Operation type cannot be null or empty", nameof(operationType));

        // GetOrAdd runs inside the lock, so creating a new type's entry and applying its first
        // sample happen as one step.
        lock (_lockObject)
        {
            var stats = _statistics.GetOrAdd(operationType, _ => new PerformanceStatistics
            {
                OperationType = operationType
            });

            stats.TotalOperations++;
            
            if (success)
                stats.SuccessfulOperations++;
            else
                stats.FailedOperations++;

            var durationMs = duration.TotalMilliseconds;
            
            // 更新响应时间统计
            if (stats.TotalOperations == 1)
            {
                // The first sample seeds min, max and average directly instead of comparing
                // against whatever values the new entry started with.
                stats.MinResponseTimeMs = durationMs;
                stats.MaxResponseTimeMs = durationMs;
                stats.AverageResponseTimeMs = durationMs;
            }
            else
            {
                // From the second sample on, min and max widen as needed and the average is
                // rebuilt from the previous mean; for example a mean of 10 ms over 3 samples plus
                // a 30 ms sample gives (10 × 3 + 30) / 4 = 15 ms.
                stats.MinResponseTimeMs = Math.Min(stats.MinResponseTimeMs, durationMs);
                stats.MaxResponseTimeMs = Math.Max(stats.MaxResponseTimeMs, durationMs);
                
                // 计算运行平均值
                stats.AverageResponseTimeMs = 
                    (stats.AverageResponseTimeMs * (stats.TotalOperations - 1) + durationMs) / 
                    stats.TotalOperations;
            }

            // 计算百分位数（简化实现）
            UpdatePercentiles(stats, durationMs);

            // 计算每秒操作数
            var elapsed = DateTime.UtcNow - stats.StartTime;
            // Throughput is total samples divided by seconds since the entry's StartTime, so it is
            // a lifetime rate, not a recent one; a zero or negative elapsed time leaves the
            // previous value.
            if (elapsed.TotalSeconds > 0)
            {
                stats.OperationsPerSecond = stats.TotalOperations / elapsed.TotalSeconds;
            }

            stats.LastUpdated = DateTime.UtcNow;

            // 更新响应时间分布
            var bucket = GetResponseTimeBucket(durationMs);
            // A bucket label is added on its first hit, so buckets that were never hit are absent
            // from the dictionary.
            stats.ResponseTimeDistribution[bucket] = 
                stats.ResponseTimeDistribution.GetValueOrDefault(bucket, 0) + 1;

            // 更新错误分布
            if (!success && metadata is Exception ex)
            {
                // Errors are only counted when the call failed and metadata is an Exception, keyed
                // by the short type name, so exception types with the same name in different
                // namespaces share one count.
                var errorType = ex.GetType().Name;
                stats.ErrorDistribution[errorType] = 
                    stats.ErrorDistribution.GetValueOrDefault(errorType, 0) + 1;
            }
        }
    }

    /// <inheritdoc/>
    public Task<PerformanceStatistics> GetStatisticsAsync(string? operationType = null, 
        CancellationToken cancellationToken = default)
    {
        // A null or empty type selects the aggregate across all types instead of a single entry.
        if (string.IsNullOrEmpty(operationType))
        {
            // 返回所有操作的综合统计
            var overallStats = new PerformanceStatistics
            {
                OperationType = "Overall"
            };

            lock (_lockObject)
            {
                foreach (var stat in _statistics.Values)
                {
                    overallStats.TotalOperations += stat.TotalOperations;
                    overallStats.SuccessfulOperations += stat.SuccessfulOperations;
                    overallStats.FailedOperations += stat.FailedOperations;
                }

                // With no samples the timing fields keep their defaults; percentiles and
                // distributions are never filled in for the aggregate.
                if (overallStats.TotalOperations > 0)
                {
                    // The overall average is the plain mean of per-type averages, not weighted by
                    // sample count: type A averaging 10 ms over 100 samples and type B averaging
                    // 100 ms over 1 sample give 55 ms. Throughput is summed across types.
                    overallStats.AverageResponseTimeMs = _statistics.Values
                        .Average(s => s.AverageResponseTimeMs);
                    overallStats.MinResponseTimeMs = _statistics.Values
                        .Min(s => s.MinResponseTimeMs);
                    overallStats.MaxResponseTimeMs = _statistics.Values
                        .Max(s => s.MaxResponseTimeMs);
                    overallStats.OperationsPerSecond = _statistics.Values
                        .Sum(s => s.OperationsPerSecond);
                }
            }

            return Task.FromResult(overallStats);
        }

        lock (_lockObject)
        {
            // The copy gets new distribution dictionaries, so later samples do not change what the
            // caller holds and edits by the caller do not reach the monitor.
            if (_statistics.TryGetValue(operationType, out var stats))
            {
                // 返回副本以避免外部修改
                var statsCopy = new PerformanceStatistics
                {
                    OperationType = stats.OperationType,
                    TotalOperations = stats.TotalOperations,
                    SuccessfulOperations = stats.SuccessfulOperations,
                    FailedOperations = stats.FailedOperations,
                    AverageResponseTimeMs = stats.AverageResponseTimeMs,
                    MinResponseTimeMs = stats.MinResponseTimeMs,
                    MaxResponseTimeMs = stats.MaxResponseTimeMs,
                    P95ResponseTimeMs = stats.P95ResponseTimeMs,
                    P99ResponseTimeMs = stats.P99ResponseTimeMs,
                    OperationsPerSecond = stats.OperationsPerSecond,
                    StartTime = stats.StartTime,
                    LastUpdated = stats.LastUpdated,
                    ResponseTimeDistribution = new Dictionary<string, long>(stats.ResponseTimeDistribution),
                    ErrorDistribution = new Dictionary<string, long>(stats.ErrorDistribution)
                };

                return Task.FromResult(statsCopy);
            }
        }

        // An unknown type yields a new, empty entry that is not stored, so asking about a type
        // does not register it.
        return Task.FromResult(new PerformanceStatistics { OperationType = operationType });
    }

    /// <inheritdoc/>
    public Task<PerformanceReport> GetPerformanceReportAsync(CancellationToken cancellationToken = default)
    {
        // ReportPeriod is read outside the lock and is measured from construction or from the last
        // reset.
        var report = new PerformanceReport
        {
            ReportPeriod = DateTime.UtcNow - _startTime
        };

        lock (_lockObject)
        {
            // 生成综合统计
            report.Overall = new PerformanceStatistics
            {
                OperationType = "Overall"
            };

            foreach (var stat in _statistics.Values)
            {
                report.Overall.TotalOperations += stat.TotalOperations;
                report.Overall.SuccessfulOperations += stat.SuccessfulOperations;
                report.Overall.FailedOperations += stat.FailedOperations;
            }

            if (report.Overall.TotalOperations > 0)
            {
                report.Overall.AverageResponseTimeMs = _statistics.Values
                    .Average(s => s.AverageResponseTimeMs);
                report.Overall.MinResponseTimeMs = _statistics.Values
                    .Min(s => s.MinResponseTimeMs);
                report.Overall.MaxResponseTimeMs = _statistics.Values
                    .Max(s => s.MaxResponseTimeMs);
                report.Overall.OperationsPerSecond = _statistics.Values
                    .Sum(s => s.OperationsPerSecond);
            }

            // 复制各操作统计
            foreach (var kvp in _statistics)
            {
                // Per-type entries are copied with new distribution dictionaries, so the report
                // stays fixed after the lock is released and edits to it do not reach the monitor.
                report.OperationStatistics[kvp.Key] = new PerformanceStatistics
                {
                    OperationType = kvp.Value.OperationType,
                    TotalOperations = kvp.Value.TotalOperations,
                    SuccessfulOperations = kvp.Value.SuccessfulOperations,
                    FailedOperations = kvp.Value.FailedOperations,
                    AverageResponseTimeMs = kvp.Value.AverageResponseTimeMs,
                    MinResponseTimeMs = kvp.Value.MinResponseTimeMs,
                    MaxResponseTimeMs = kvp.Value.MaxResponseTimeMs,
                    P95ResponseTimeMs = kvp.Value.P95ResponseTimeMs,
                    P99ResponseTimeMs = kvp.Value.P99ResponseTimeMs,
                    OperationsPerSecond = kvp.Value.OperationsPerSecond,
                    StartTime = kvp.Value.StartTime,
                    LastUpdated = kvp.Value.LastUpdated,
                    ResponseTimeDistribution = new Dictionary<string, long>(kvp.Value.ResponseTimeDistribution),
                    ErrorDistribution = new Dictionary<string, long>(kvp.Value.ErrorDistribution)
                };
            }
        }

        // 生成建议和警告
        GenerateRecommendations(report);
        // Recommendations and warnings run after the lock is released and read only the copied
        // per-type entries, so the Overall aggregate never produces one of its own.
        GenerateWarnings(report);

        return Task.FromResult(report);
    }

    /// <inheritdoc/>
    public void ResetStatistics()
    {
        lock (_lockObject)
        {
            // Clearing in-flight trackers means operations started before the reset end with a
            // warning and are not recorded.
            _statistics.Clear();
            _activeOperations.Clear();
            _startTime = DateTime.UtcNow;
        }
        
        _logger.LogInformation("性能统计已重置");
    }

    /// <summary>
    /// 更新百分位数
    /// </summary>
    private void UpdatePercentiles(PerformanceStatistics stats, double durationMs)
    {
        // 简化的百分位数计算
        if (stats.TotalOperations >= 20)
        {
            // From the 20th sample onward, P95 and P99 are estimated as 1.5 and 2 times the
            // running average rather than from stored samples: an average of 15 ms gives 22.5 ms
            // and 30 ms. Below 20 samples these fields keep whatever value they had.
            stats.P95ResponseTimeMs = stats.AverageResponseTimeMs * 1.5;
            stats.P99ResponseTimeMs = stats.AverageResponseTimeMs * 2.0;
        }
    }

    /// <summary>
    /// 获取响应时间分布桶
    /// </summary>
    private string GetResponseTimeBucket(double durationMs)
    {
        // Upper bounds are exclusive: 10 ms falls in "10-50ms", 4999.9 ms in "1-5s" and exactly
        // 5000 ms in "> 5s"; negative durations land in "< 10ms".
        return durationMs switch
        {
            < 10 => "< 10ms",
            < 50 => "10-50ms",
            < 100 => "50-100ms",
            < 500 => "100-500ms",
            < 1000 => "500ms-1s",
            < 5000 => "1-5s",
            _ => "> 5s"
        };
    }

    /// <summary>
    /// 生成性能建议
    /// </summary>
    private void GenerateRecommendations(PerformanceReport report)
    {
        // One operation type can add up to three recommendations; the comparisons are strict, so
        // an average of exactly 1000 ms or exactly 10 ops/s triggers nothing.
        foreach (var stats in report.OperationStatistics.Values)
        {
            // 响应时间建议
            if (stats.AverageResponseTimeMs > 1000)
            {
                report.Recommendations.Add(new PerformanceRecommendation
                {
                    Type = "ResponseTime",
                    Description = $"操作 {stats.OperationType} 的平均响应时间过长 ({stats.AverageResponseTimeMs:F2}ms)",
                    Priority = PerformancePriority.High,
                    ExpectedImprovement = "考虑优化算法或增加缓存"
                });
            }

            // 成功率建议
            if (stats.SuccessRate < 0.95)
            {
                // A SuccessRate of 0.92 adds this Critical recommendation but no error warning,
                // whose threshold is 0.9, while 0.85 triggers both.
                report.Recommendations.Add(new PerformanceRecommendation
                {
                    Type = "SuccessRate",
                    Description = $"操作 {stats.OperationType} 的成功率较低 ({stats.SuccessRate:P2})",
                    Priority = PerformancePriority.Critical,
                    ExpectedImprovement = "检查错误日志并修复问题"
                });
            }

            // 吞吐量建议
            if (stats.OperationsPerSecond < 10)
            {
                // Because throughput is a lifetime rate, a type recorded rarely over a long uptime
                // falls below 10 ops/s even if each call is fast.
                report.Recommendations.Add(new PerformanceRecommendation
                {
                    Type = "Throughput",
                    Description = $"操作 {stats.OperationType} 的吞吐量较低 ({stats.OperationsPerSecond:F2} ops/s)",
                    Priority = PerformancePriority.Medium,
                    ExpectedImprovement = "考虑并行处理或批处理"
                });
            }
        }
    }

    /// <summary>
    /// 生成性能警告
    /// </summary>
    private void GenerateWarnings(PerformanceReport report)
    {
        // Warnings use the maximum rather than the average, so a single sample over 5000 ms is
        // enough to flag a type.
        foreach (var stats in report.OperationStatistics.Values)
        {
            // 响应时间警告
            if (stats.MaxResponseTimeMs > 5000)
            {
                report.Warnings.Add(new PerformanceWarning
                {
                    Type = "HighResponseTime",
                    Description = $"操作 {stats.OperationType} 的最大响应时间过长",
                    Severity = PerformanceSeverity.Warning,
                    OperationType = stats.OperationType,
                    Threshold = 5000,
                    ActualValue = stats.MaxResponseTimeMs
                });
            }

            // 错误率警告
            if (stats.SuccessRate < 0.9)
            {
                // Threshold and ActualValue here hold success-rate fractions, while the
                // response-time warning above holds milliseconds.
                report.Warnings.Add(new PerformanceWarning
                {
                    Type = "HighErrorRate",
                    Description = $"操作 {stats.OperationType} 的错误率过高",
                    Severity = PerformanceSeverity.Error,
                    OperationType = stats.OperationType,
                    Threshold = 0.9,
                    ActualValue = stats.SuccessRate
                });
            }
        }
    }
}
