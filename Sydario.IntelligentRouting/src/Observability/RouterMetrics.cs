/*
 * Collects routing statistics in memory: request counters that only Reset clears, a rolling queue
 * of the latest 1000 request entries, and one call summary per tool name. RecordRequest and
 * RecordToolCall feed these from any thread, using interlocked increments, a concurrent queue and
 * a lock on each summary. GetSummary joins the counters with a snapshot of the queued entries into
 * rates, a token total and latency percentiles, and GetRecentEntries returns the newest queued
 * entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Sydario.IntelligentRouting.Core.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Observability
{
    /// <summary>
    /// 路由器指标收集器
    /// </summary>
    public class RouterMetrics
    {
        private readonly IWslContainerdLogger _logger;
        private int _totalRequests;
        private int _successCount;
        private int _reflexHits;
        /// <summary>
        /// RecordRequest trims this to at most 1000 of the newest entries. GetSummary takes its
        /// tokens and latencies from these entries alone.
        /// </summary>
        private readonly ConcurrentQueue<MetricEntry> _entries = new();
        /// <summary>
        /// RecordToolCall locks each summary object itself, not _lock, while updating it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ToolMetricSummary> _toolSummaries = new();
        private readonly object _lock = new();

        public RouterMetrics(IWslContainerdLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 记录请求
        /// </summary>
        public void RecordRequest(string sessionKey, long durationMs, bool success, int tokensUsed, bool reflexHit, string? errorMessage = null)
        {
            // Interlocked keeps concurrent callers from losing increments. Trimming the queue
            // below does not lower these counters.
            System.Threading.Interlocked.Increment(ref _totalRequests);

            if (success)
                System.Threading.Interlocked.Increment(ref _successCount);

            if (reflexHit)
                System.Threading.Interlocked.Increment(ref _reflexHits);

            var entry = new MetricEntry
            {
                Timestamp = DateTime.UtcNow,
                SessionKey = sessionKey,
                DurationMs = durationMs,
                Success = success,
                TokensUsed = tokensUsed,
                ReflexHit = reflexHit,
                ErrorMessage = errorMessage
            };

            _entries.Enqueue(entry);

            // 限制队列大小
            while (_entries.Count > 1000)
            {
                // TryDequeue drops the oldest entry first. After the 1001st request, the first
                // entry is gone but the counters still include it.
                _entries.TryDequeue(out _);
            }
        }

        /// <summary>
        /// 记录工具调用
        /// </summary>
        public void RecordToolCall(string toolName, long durationMs, bool success)
        {
            // GetOrAdd keeps one summary per tool name. A name seen for the first time starts at
            // zero calls.
            var summary = _toolSummaries.GetOrAdd(toolName, _ => new ToolMetricSummary { ToolName = toolName });

            lock (summary)
            {
                summary.TotalCalls++;
                if (success)
                    summary.SuccessCount++;
                summary.Latencies.Add(durationMs);
                // Only the latest 100 latencies are kept, oldest removed first. P95 therefore
                // reflects recent calls, while TotalCalls counts all of them.
                if (summary.Latencies.Count > 100)
                    summary.Latencies.RemoveAt(0);
            }
        }

        /// <summary>
        /// 获取汇总指标
        /// </summary>
        public RouterMetricsSummary GetSummary()
        {
            var entries = _entries.ToArray();
            // Latency percentiles use successful entries only. Failed requests count toward
            // SuccessRate but not toward P50, P95 or P99.
            var successDurations = entries.Where(e => e.Success).Select(e => e.DurationMs).ToArray();
            var allDurations = successDurations.OrderBy(x => x).ToArray();

            // Percentile indexes stay in range because n*0.95 and n*0.99 are below n. With 10
            // sorted durations, P50 is index 5 and both P95 and P99 truncate to index 9. With
            // none, all three are 0. TotalTokensUsed sums only the entries still queued.
            return new RouterMetricsSummary
            {
                TotalRequests = _totalRequests,
                SuccessCount = _successCount,
                SuccessRate = _totalRequests > 0 ? (float)_successCount / _totalRequests : 0,
                ReflexHitCount = _reflexHits,
                ReflexHitRate = _totalRequests > 0 ? (float)_reflexHits / _totalRequests : 0,
                TotalTokensUsed = entries.Sum(e => e.TokensUsed),
                LatencyP50 = allDurations.Length > 0 ? allDurations[allDurations.Length / 2] : 0,
                LatencyP95 = allDurations.Length > 0 ? allDurations[(int)(allDurations.Length * 0.95)] : 0,
                LatencyP99 = allDurations.Length > 0 ? allDurations[(int)(allDurations.Length * 0.99)] : 0,
                ToolSummaries = _toolSummaries.Values.ToArray()
            };
        }

        /// <summary>
        /// 获取最近N条记录
        /// </summary>
        public MetricEntry[] GetRecentEntries(int count = 100)
        {
            // Returns up to count entries, oldest first, from the end of the queue. If fewer are
            // queued, it returns all of them.
            return _entries.TakeLast(count).ToArray();
        }

        /// <summary>
        /// 清空统计
        /// </summary>
        public void Reset()
        {
            // Summary objects already returned by GetSummary keep their values; clearing only
            // drops them from the dictionary.
            lock (_lock)
            {
                _entries.Clear();
                _toolSummaries.Clear();
                _totalRequests = 0;
                _successCount = 0;
                _reflexHits = 0;
                _logger.LogInformation("路由指标已重置");
            }
        }
    }

    /// <summary>
    /// 单条指标记录
    /// </summary>
    public class MetricEntry
    {
        public DateTime Timestamp { get; set; }
        public string SessionKey { get; set; } = string.Empty;
        public long DurationMs { get; set; }
        public bool Success { get; set; }
        public int TokensUsed { get; set; }
        public bool ReflexHit { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// 指标汇总
    /// </summary>
    public class RouterMetricsSummary
    {
        public int TotalRequests { get; set; }
        public int SuccessCount { get; set; }
        public float SuccessRate { get; set; }
        public int ReflexHitCount { get; set; }
        public float ReflexHitRate { get; set; }
        public int TotalTokensUsed { get; set; }
        public long LatencyP50 { get; set; }
        public long LatencyP95 { get; set; }
        public long LatencyP99 { get; set; }
        public ToolMetricSummary[] ToolSummaries { get; set; } = Array.Empty<ToolMetricSummary>();
    }

    /// <summary>
    /// 工具指标汇总
    /// </summary>
    public class ToolMetricSummary
    {
        public string ToolName { get; set; } = string.Empty;
        public int TotalCalls { get; set; }
        public int SuccessCount { get; set; }
        public float SuccessRate => TotalCalls > 0 ? (float)SuccessCount / TotalCalls : 0;
        public List<long> Latencies { get; set; } = new();
        /// <summary>
        /// Sorts a copy of the kept latencies on every read. With 100 latencies, index
        /// (int)(100*0.95) = 95 gives the 96th smallest.
        /// </summary>
        public long P95 => Latencies.Count > 0 ? Latencies.OrderBy(x => x).ElementAt((int)(Latencies.Count * 0.95)) : 0;
    }
}
