/*
 * Aggregates timing and success counts per operation name and turns them into reports, live
 * snapshots and threshold warnings. The routing, tool and intent wrappers call RecordOperation
 * with fixed names. RecordOperation updates a cumulative PerformanceMetrics object and a bounded
 * list of raw durations for that name, then checks the slow-call and error-rate thresholds. Both
 * maps are concurrent, but each per-name object is guarded by locking the object itself, and every
 * reader shown takes the same lock. GenerateReport copies each counter set, adds percentiles from
 * the sample list, then derives totals and text recommendations from those copies.
 */
using WslContainerd.Logging.Abstractions;
using System.Collections.Concurrent;

namespace Sydario.IntelligentRouting.Utils
{
    /// <summary>
    /// 性能监控器实现
    /// </summary>
    public class PerformanceMonitor : IPerformanceMonitor
    {
        private readonly IWslContainerdLogger _logger;
        private readonly PerformanceConfiguration _configuration;
        /// <summary>
        /// Cumulative counters per operation name; an entry is created on its first record and
        /// removed only by Reset.
        /// </summary>
        private readonly ConcurrentDictionary<string, PerformanceMetrics> _metrics;
        /// <summary>
        /// The most recent durations per operation name, capped at MaxResponseTimeSamples and read
        /// only for percentiles.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<TimeSpan>> _responseTimes;

        /// <summary>
        /// 初始化性能监控器
        /// </summary>
        /// <param name="logger">日志记录器</param>
        /// <param name="configuration">配置</param>
        public PerformanceMonitor(IWslContainerdLogger logger, PerformanceConfiguration? configuration = null)
        {
            _logger = logger;
            // Without a configuration the defaults apply: a 3-second slow threshold, a 5% error
            // threshold, 1000 samples and detailed logging on.
            _configuration = configuration ?? new PerformanceConfiguration();
            _metrics = new ConcurrentDictionary<string, PerformanceMetrics>();
            _responseTimes = new ConcurrentDictionary<string, List<TimeSpan>>();
        }

        /// <summary>
        /// 记录操作
        /// </summary>
        /// <param name="operationName">操作名称</param>
        /// <param name="duration">持续时间</param>
        /// <param name="success">是否成功</param>
        /// <param name="metadata">元数据</param>
        public void RecordOperation(string operationName, TimeSpan duration, bool success, Dictionary<string, object>? metadata = null)
        {
            // Counters are updated before the threshold check, so the check sees the current call;
            // any exception is logged and not rethrown.
            try
            {
                // 更新指标
                var metrics = _metrics.GetOrAdd(operationName, _ => new PerformanceMetrics());
                // The concurrent dictionary only makes GetOrAdd atomic; this lock keeps the
                // increments and the average consistent when calls for one name arrive together.
                lock (metrics)
                {
                    metrics.TotalCalls++;
                    metrics.TotalDuration += duration;
                    metrics.SuccessCount += success ? 1 : 0;
                    metrics.ErrorCount += success ? 0 : 1;
                    // TotalCalls was just incremented, so it is at least 1 and the division cannot
                    // be by zero. Example: 100 ms then 300 ms gives 400 ms / 2 = 200 ms.
                    metrics.AverageDuration = metrics.TotalDuration / metrics.TotalCalls;
                    
                    // MinDuration starts at zero and zero is read as unset, so the first recorded
                    // duration always becomes the minimum.
                    if (duration < metrics.MinDuration || metrics.MinDuration == TimeSpan.Zero)
                        metrics.MinDuration = duration;
                    if (duration > metrics.MaxDuration)
                        metrics.MaxDuration = duration;
                }

                // 记录响应时间
                var responseTimes = _responseTimes.GetOrAdd(operationName, _ => new List<TimeSpan>());
                // This method takes the two locks one after the other and never nests them, while
                // GenerateReport takes the list lock inside the metrics lock.
                lock (responseTimes)
                {
                    responseTimes.Add(duration);
                    
                    // 保持列表大小在合理范围内
                    if (responseTimes.Count > _configuration.MaxResponseTimeSamples)
                    {
                        // Removing index 0 discards the oldest sample; since one item is added per
                        // call, the list stays at most MaxResponseTimeSamples long.
                        responseTimes.RemoveAt(0);
                    }
                }

                // 记录详细日志（如果启用）
                if (_configuration.EnableDetailedLogging)
                {
                    // Successful calls log at information level and failures at warning level.
                    if (success)
                    {
                        _logger.LogInformation("操作 {Operation} 耗时: {Duration}ms, 成功: {Success}, 元数据: {@Metadata}", 
                            operationName, duration.TotalMilliseconds, success, metadata ?? new Dictionary<string, object>());
                    }
                    else
                    {
                        _logger.LogWarning("操作 {0} 耗时: {1}ms, 成功: {2}, 元数据: {3}", 
                            operationName, duration.TotalMilliseconds, success, metadata ?? new Dictionary<string, object>());
                    }
                }

                // 检查性能阈值
                CheckPerformanceThresholds(operationName, duration, success);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "记录性能指标失败: {Operation}", operationName);
            }
        }

        /// <summary>
        /// 记录路由决策
        /// </summary>
        /// <param name="decisionType">决策类型</param>
        /// <param name="duration">持续时间</param>
        /// <param name="confidence">置信度</param>
        /// <param name="toolCount">工具数量</param>
        public void RecordRoutingDecision(string decisionType, TimeSpan duration, float confidence, int toolCount)
        {
            // Routing decisions are always recorded as successes under the name routing.decision;
            // confidence and tool count go only into the logged metadata.
            var metadata = new Dictionary<string, object>
            {
                ["decision_type"] = decisionType,
                ["confidence"] = confidence,
                ["tool_count"] = toolCount
            };

            RecordOperation("routing.decision", duration, true, metadata);
        }

        /// <summary>
        /// 记录工具执行
        /// </summary>
        /// <param name="toolName">工具名称</param>
        /// <param name="duration">持续时间</param>
        /// <param name="success">是否成功</param>
        /// <param name="errorMessage">错误信息</param>
        public void RecordToolExecution(string toolName, TimeSpan duration, bool success, string? errorMessage = null)
        {
            // Each tool gets its own counters under tool.<name>, and a null error message is
            // stored as an empty string.
            var metadata = new Dictionary<string, object>
            {
                ["tool_name"] = toolName,
                ["error_message"] = errorMessage ?? string.Empty
            };

            RecordOperation($"tool.{toolName}", duration, success, metadata);
        }

        /// <summary>
        /// 记录意图分析
        /// </summary>
        /// <param name="duration">持续时间</param>
        /// <param name="confidence">置信度</param>
        /// <param name="intentType">意图类型</param>
        public void RecordIntentAnalysis(TimeSpan duration, float confidence, string intentType)
        {
            // Recorded as a success under intent.analysis, so like routing decisions it never
            // increments ErrorCount.
            var metadata = new Dictionary<string, object>
            {
                ["confidence"] = confidence,
                ["intent_type"] = intentType
            };

            RecordOperation("intent.analysis", duration, true, metadata);
        }

        /// <summary>
        /// 生成性能报告
        /// </summary>
        /// <param name="timeWindow">时间窗口（可选）</param>
        /// <returns>性能报告</returns>
        public PerformanceReport GenerateReport(TimeSpan? timeWindow = null)
        {
            // TimeWindow defaults to one hour when none is given.
            var report = new PerformanceReport
            {
                GeneratedAt = DateTime.UtcNow,
                TimeWindow = timeWindow ?? TimeSpan.FromHours(1), // 默认1小时
                Metrics = new Dictionary<string, PerformanceMetrics>()
            };

            // 复制当前指标
            foreach (var kvp in _metrics)
            {
                var metrics = kvp.Value;
                // Holds the metrics lock while copying, so the new PerformanceMetrics built below
                // is a consistent snapshot that later records do not change.
                lock (metrics)
                {
                    // 计算响应时间百分位数
                    var responseTimes = _responseTimes.GetValueOrDefault(kvp.Key, new List<TimeSpan>());
                    Percentiles percentiles;
                    // When a name has no samples, GetValueOrDefault hands back a fresh empty list,
                    // which gives empty percentiles.
                    lock (responseTimes)
                    {
                        percentiles = CalculatePercentiles(responseTimes);
                    }

                    // SuccessRate is computed here and is not kept up to date by RecordOperation.
                    // Example: 18 successes in 20 calls gives 0.9.
                    report.Metrics[kvp.Key] = new PerformanceMetrics
                    {
                        TotalCalls = metrics.TotalCalls,
                        SuccessCount = metrics.SuccessCount,
                        ErrorCount = metrics.ErrorCount,
                        TotalDuration = metrics.TotalDuration,
                        AverageDuration = metrics.AverageDuration,
                        MinDuration = metrics.MinDuration,
                        MaxDuration = metrics.MaxDuration,
                        P50Duration = percentiles.P50,
                        P95Duration = percentiles.P95,
                        P99Duration = percentiles.P99,
                        SuccessRate = metrics.TotalCalls > 0 ? (double)metrics.SuccessCount / metrics.TotalCalls : 0
                    };
                }
            }

            // 计算总体指标
            report.OverallMetrics = CalculateOverallMetrics(report.Metrics);

            // 生成建议
            report.Recommendations = GeneratePerformanceRecommendations(report.Metrics);

            return report;
        }

        /// <summary>
        /// 获取实时指标
        /// </summary>
        /// <returns>实时指标</returns>
        public Dictionary<string, object> GetRealTimeMetrics()
        {
            // Returns one anonymous object per operation, with the average in milliseconds and the
            // success and error rates as fractions that are 0 when there are no calls.
            var realTimeMetrics = new Dictionary<string, object>();

            foreach (var kvp in _metrics)
            {
                var metrics = kvp.Value;
                lock (metrics)
                {
                    realTimeMetrics[kvp.Key] = new
                    {
                        CallsPerMinute = CalculateCallsPerMinute(metrics),
                        AverageDuration = metrics.AverageDuration.TotalMilliseconds,
                        SuccessRate = metrics.TotalCalls > 0 ? (double)metrics.SuccessCount / metrics.TotalCalls : 0,
                        ErrorRate = metrics.TotalCalls > 0 ? (double)metrics.ErrorCount / metrics.TotalCalls : 0
                    };
                }
            }

            return realTimeMetrics;
        }

        /// <summary>
        /// 重置指标
        /// </summary>
        public void Reset()
        {
            // Clears both maps, so later records for any name start with new counter objects.
            _metrics.Clear();
            _responseTimes.Clear();
            _logger.LogInformation("性能指标已重置");
        }

        /// <summary>
        /// 检查性能阈值
        /// </summary>
        /// <param name="operationName">操作名称</param>
        /// <param name="duration">持续时间</param>
        /// <param name="success">是否成功</param>
        private void CheckPerformanceThresholds(string operationName, TimeSpan duration, bool success)
        {
            // 检查慢操作
            if (duration > _configuration.SlowOperationThreshold)
            {
                // The comparison is strictly greater; with the default 3 s, a call of exactly 3000
                // ms does not warn.
                _logger.LogWarning("操作 {0} 响应时间过长: {1}ms (阈值: {2}ms)", 
                    operationName, duration.TotalMilliseconds, _configuration.SlowOperationThreshold.TotalMilliseconds);
            }

            // 检查高错误率
            if (!success)
            {
                // Null is possible when Reset ran between recording the call and this check.
                var metrics = _metrics.GetValueOrDefault(operationName);
                if (metrics != null)
                {
                    lock (metrics)
                    {
                        // The rate includes the current failure. Example: 1 error in 10 calls is
                        // 0.10, above the default 0.05, so an error is logged; 1 in 25 (0.04) is
                        // not.
                        var errorRate = (double)metrics.ErrorCount / metrics.TotalCalls;
                        if (errorRate > _configuration.HighErrorRateThreshold)
                        {
                            _logger.LogError("操作 {Operation} 错误率过高: {ErrorRate:P2} (阈值: {Threshold:P2})", 
                                operationName, errorRate, _configuration.HighErrorRateThreshold);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 计算百分位数
        /// </summary>
        /// <param name="responseTimes">响应时间列表</param>
        /// <returns>百分位数</returns>
        private Percentiles CalculatePercentiles(List<TimeSpan> responseTimes)
        {
            // With no samples, an empty Percentiles instance is returned instead of indexing into
            // the list.
            if (responseTimes.Count == 0)
                return new Percentiles();

            var sortedTimes = responseTimes.OrderBy(t => t).ToList();
            var count = sortedTimes.Count;

            // Each index is count × fraction truncated, and it stays below count because every
            // fraction is under 1. Example: 10 samples give P50 at index 5, and P95 and P99 both
            // at index 9, the largest.
            return new Percentiles
            {
                P50 = sortedTimes[(int)(count * 0.5)],
                P95 = sortedTimes[(int)(count * 0.95)],
                P99 = sortedTimes[(int)(count * 0.99)]
            };
        }

        /// <summary>
        /// 计算总体指标
        /// </summary>
        /// <param name="metrics">指标字典</param>
        /// <returns>总体指标</returns>
        private OverallMetrics CalculateOverallMetrics(Dictionary<string, PerformanceMetrics> metrics)
        {
            // Sums the raw counts and durations across operations, so the resulting averages are
            // weighted by call count.
            var overall = new OverallMetrics();

            foreach (var metric in metrics.Values)
            {
                overall.TotalCalls += metric.TotalCalls;
                overall.TotalSuccessCount += metric.SuccessCount;
                overall.TotalErrorCount += metric.ErrorCount;
                overall.TotalDuration += metric.TotalDuration;
            }

            // Example: 2 calls totalling 400 ms and 8 calls totalling 800 ms give 1200 ms / 10 =
            // 120 ms, not 150 ms, the mean of the two per-operation averages.
            overall.AverageResponseTime = overall.TotalCalls > 0 ? overall.TotalDuration / overall.TotalCalls : TimeSpan.Zero;
            overall.OverallSuccessRate = overall.TotalCalls > 0 ? (double)overall.TotalSuccessCount / overall.TotalCalls : 0;
            overall.OverallErrorRate = overall.TotalCalls > 0 ? (double)overall.TotalErrorCount / overall.TotalCalls : 0;

            return overall;
        }

        /// <summary>
        /// 计算每分钟调用次数
        /// </summary>
        /// <param name="metrics">性能指标</param>
        /// <returns>每分钟调用次数</returns>
        private double CalculateCallsPerMinute(PerformanceMetrics metrics)
        {
            return metrics.TotalCalls;
        }

        /// <summary>
        /// 生成性能建议
        /// </summary>
        /// <param name="metrics">指标字典</param>
        /// <returns>建议列表</returns>
        private List<string> GeneratePerformanceRecommendations(Dictionary<string, PerformanceMetrics> metrics)
        {
            var recommendations = new List<string>();

            foreach (var kvp in metrics)
            {
                var operationName = kvp.Key;
                var metric = kvp.Value;

                // 响应时间建议
                if (metric.AverageDuration > _configuration.SlowOperationThreshold)
                {
                    // Compares the cumulative average with SlowOperationThreshold, which is 3 s by
                    // default.
                    recommendations.Add($"操作 '{operationName}' 平均响应时间过长 ({metric.AverageDuration.TotalMilliseconds:F2}ms)，建议优化");
                }

                // 错误率建议
                if (metric.SuccessRate < (1 - _configuration.HighErrorRateThreshold))
                {
                    // Triggered when SuccessRate is below 1 − HighErrorRateThreshold, which is
                    // 0.95 by default; the message shows 1 − SuccessRate as the error rate, so 18
                    // successes in 20 calls reports about 10%.
                    recommendations.Add($"操作 '{operationName}' 错误率过高 ({1 - metric.SuccessRate:P2})，建议检查错误原因");
                }

                // 百分位数建议
                if (metric.P95Duration > _configuration.SlowOperationThreshold * 2)
                {
                    // P95 is compared with twice the slow threshold, 6 s by default, so a slow
                    // tail can trigger this even when the average does not.
                    recommendations.Add($"操作 '{operationName}' P95响应时间过长 ({metric.P95Duration.TotalMilliseconds:F2}ms)，建议优化");
                }
            }

            return recommendations;
        }
    }

    /// <summary>
    /// 性能配置
    /// </summary>
    public class PerformanceConfiguration
    {
        /// <summary>
        /// 慢操作阈值
        /// </summary>
        public TimeSpan SlowOperationThreshold { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// 高错误率阈值
        /// </summary>
        public double HighErrorRateThreshold { get; set; } = 0.05; // 5%

        /// <summary>
        /// 最大响应时间样本数
        /// </summary>
        public int MaxResponseTimeSamples { get; set; } = 1000;

        /// <summary>
        /// 启用详细日志
        /// </summary>
        public bool EnableDetailedLogging { get; set; } = true;
    }

    /// <summary>
    /// 性能指标
    /// </summary>
    public class PerformanceMetrics
    {
        /// <summary>
        /// 总调用次数
        /// </summary>
        public long TotalCalls { get; set; }

        /// <summary>
        /// 成功次数
        /// </summary>
        public long SuccessCount { get; set; }

        /// <summary>
        /// 错误次数
        /// </summary>
        public long ErrorCount { get; set; }

        /// <summary>
        /// 总持续时间
        /// </summary>
        public TimeSpan TotalDuration { get; set; }

        /// <summary>
        /// 平均持续时间
        /// </summary>
        public TimeSpan AverageDuration { get; set; }

        /// <summary>
        /// 最小持续时间
        /// </summary>
        public TimeSpan MinDuration { get; set; }

        /// <summary>
        /// 最大持续时间
        /// </summary>
        public TimeSpan MaxDuration { get; set; }

        /// <summary>
        /// P50持续时间
        /// </summary>
        public TimeSpan P50Duration { get; set; }

        /// <summary>
        /// P95持续时间
        /// </summary>
        public TimeSpan P95Duration { get; set; }

        /// <summary>
        /// P99持续时间
        /// </summary>
        public TimeSpan P99Duration { get; set; }

        /// <summary>
        /// 成功率
        /// </summary>
        public double SuccessRate { get; set; }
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
        /// 时间窗口
        /// </summary>
        public TimeSpan TimeWindow { get; set; }

        /// <summary>
        /// 指标字典
        /// </summary>
        public Dictionary<string, PerformanceMetrics> Metrics { get; set; } = new();

        /// <summary>
        /// 总体指标
        /// </summary>
        public OverallMetrics OverallMetrics { get; set; } = new();

        /// <summary>
        /// 建议列表
        /// </summary>
        public List<string> Recommendations { get; set; } = new();
    }

    /// <summary>
    /// 总体指标
    /// </summary>
    public class OverallMetrics
    {
        /// <summary>
        /// 总调用次数
        /// </summary>
        public long TotalCalls { get; set; }

        /// <summary>
        /// 总成功次数
        /// </summary>
        public long TotalSuccessCount { get; set; }

        /// <summary>
        /// 总错误次数
        /// </summary>
        public long TotalErrorCount { get; set; }

        /// <summary>
        /// 总持续时间
        /// </summary>
        public TimeSpan TotalDuration { get; set; }

        /// <summary>
        /// 平均响应时间
        /// </summary>
        public TimeSpan AverageResponseTime { get; set; }

        /// <summary>
        /// 总体成功率
        /// </summary>
        public double OverallSuccessRate { get; set; }

        /// <summary>
        /// 总体错误率
        /// </summary>
        public double OverallErrorRate { get; set; }
    }
}
