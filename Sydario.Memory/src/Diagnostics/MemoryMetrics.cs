/*
 * Collects in-process latency and cache statistics in shared static state and turns them into
 * on-demand percentile, hit-rate and throughput snapshots. StartTimer and the two cache recorders
 * write into the state. Each of them first checks Enabled and SampleRate, so the counters hold
 * only the calls that were sampled, with no scaling. Latency samples go into a capped queue. Cache
 * hit and miss timestamps go into a one-minute window. GetSnapshot copies and sorts the latency
 * samples under the shared lock, reads the atomic counters, and trims the timestamp window before
 * dividing.
 */
using System.Diagnostics;

namespace Sydario.Memory.Diagnostics;

/// <summary>
/// Memory 子系统轻量级指标实现（无外部依赖）。
/// 统计分位数（P50/P90/P99）、吞吐量、缓存命中率，支持全局启停与采样控制。
/// </summary>
public static class MemoryMetrics
{
    // 简易采样与样本集合（有限容量）
    private static readonly object _lock = new();
    /// <summary>
    /// Once 2048 latency samples are held, each new sample pushes out the oldest, so percentiles
    /// reflect only the most recent 2048 timed operations.
    /// </summary>
    private static readonly int _maxSamples = 2048;
    private static readonly Queue<long> _latencySamplesMs = new();
    /// <summary>
    /// Holds one millisecond timestamp per sampled cache hit or miss, and never one from timers. It
    /// is trimmed to the last 60 seconds both on every enqueue and in GetSnapshot.
    /// </summary>
    private static readonly Queue<long> _requestTimestampsMs = new();

    /// <summary>
    /// 是否启用指标采集（默认启用）。
    /// </summary>
    public static volatile bool Enabled = true;

    /// <summary>
    /// 采样率（0.0 - 1.0）。为 1.0 时全部采集；降级期间可调低，仍能获得趋势。
    /// </summary>
    public static double SampleRate = 1.0;

    // 累计计数（线程安全）
    private static long _totalRequests;
    /// <summary>
    /// Updated only through Interlocked, so it needs no lock. Calls skipped by sampling are not
    /// counted, so at SampleRate 0.5 these hold roughly half the real events.
    /// </summary>
    private static long _cacheHits;
    private static long _cacheMisses;

    /// <summary>
    /// 开始记录操作耗时，返回的 IDisposable 应在操作完成时释放。
    /// 释放时记录耗时并写入采样缓冲；未被采样时返回空操作对象。
    /// </summary>
    public static IDisposable StartTimer()
    {
        // NextDouble returns a value in [0, 1), so a rate of 1.0 never skips and a rate of 0.25
        // keeps about a quarter of calls. Enabled is read only here, so a timer started before
        // Enabled is turned off still records when it is disposed.
        if (!Enabled || Random.Shared.NextDouble() > SampleRate)
            return new NoopDisposable();

        var sw = Stopwatch.StartNew();
        return new TimerDisposable(sw, (elapsedMs) => RecordLatency(elapsedMs));
    }

    /// <summary>
    /// 记录缓存命中一次。
    /// </summary>
    public static void RecordCacheHit()
    {
        if (!Enabled || Random.Shared.NextDouble() > SampleRate) return;
        Interlocked.Increment(ref _cacheHits);
        Interlocked.Increment(ref _totalRequests);
        EnqueueRequestTimestamp();
    }

    /// <summary>
    /// 记录缓存未命中一次。
    /// </summary>
    public static void RecordCacheMiss()
    {
        if (!Enabled || Random.Shared.NextDouble() > SampleRate) return;
        Interlocked.Increment(ref _cacheMisses);
        Interlocked.Increment(ref _totalRequests);
        EnqueueRequestTimestamp();
    }

    private static void EnqueueRequestTimestamp()
    {
        var nowTicks = Stopwatch.GetTimestamp();
        // Converts Stopwatch ticks to milliseconds. Only differences between these values are
        // used, so any fixed base value makes no difference.
        var nowMs = (long)(nowTicks * 1000.0 / Stopwatch.Frequency);
        lock (_lock)
        {
            _requestTimestampsMs.Enqueue(nowMs);
            // Drops every timestamp older than 60,000 ms relative to this call. It runs under the
            // same lock as the enqueue, so the queue stays ordered oldest first.
            while (_requestTimestampsMs.Count > 0 && nowMs - _requestTimestampsMs.Peek() > 60_000)
                _requestTimestampsMs.Dequeue();
        }
    }

    private static void RecordLatency(long elapsedMs)
    {
        lock (_lock)
        {
            // Dequeue before enqueue keeps the count at 2048 or less.
            if (_latencySamplesMs.Count >= _maxSamples)
                _latencySamplesMs.Dequeue();
            _latencySamplesMs.Enqueue(elapsedMs);
        }
    }

    /// <summary>
    /// 获取当前指标快照：总请求数、缓存命中/未命中、命中率、P50/P90/P99、吞吐量。
    /// </summary>
    public static MemoryMetricsSnapshot GetSnapshot()
    {
        long[] samples;
        lock (_lock)
        {
            // The sort runs on a copy made under the lock, so recorders are not blocked while the
            // snapshot is being sorted.
            samples = _latencySamplesMs.ToArray();
        }

        Array.Sort(samples);

        double P(double p)
        {
            if (samples.Length == 0) return 0;
            // Nearest-rank percentile. With 10 sorted samples, P90 gives ceil(9) - 1 = index 8 and
            // P99 gives ceil(9.9) - 1 = index 9, the maximum. The clamp guards the low end, for
            // example with p times the length below 1.
            int idx = (int)Math.Ceiling(p * samples.Length) - 1;
            idx = Math.Clamp(idx, 0, samples.Length - 1);
            return samples[idx];
        }

        // Max with 1 keeps the division defined. With no recorded requests, the snapshot shows
        // TotalRequests 1 and a hit rate of 0. The three counters are read one at a time, so they
        // can come from slightly different moments.
        var total = Math.Max(1, Interlocked.Read(ref _totalRequests));
        var hits = Interlocked.Read(ref _cacheHits);
        var misses = Interlocked.Read(ref _cacheMisses);
        var hitRate = (double)hits / total * 100.0;

        // 吞吐量：最近 1 分钟。
        double throughput = 0;
        var nowMs = (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        lock (_lock)
        {
            // 清除 1 分钟以前的戳。
            while (_requestTimestampsMs.Count > 0 && nowMs - _requestTimestampsMs.Peek() > 60_000)
                _requestTimestampsMs.Dequeue();
            // The divisor is always 60, whatever the process uptime: 120 timestamps in the window
            // gives 2 requests per second.
            throughput = _requestTimestampsMs.Count / 60.0; // req/s
        }

        return new MemoryMetricsSnapshot
        {
            TotalRequests = total,
            CacheHits = hits,
            CacheMisses = misses,
            CacheHitRate = hitRate,
            P50Ms = P(0.5),
            P90Ms = P(0.9),
            P99Ms = P(0.99),
            ThroughputPerSec = throughput
        };
    }

    private sealed class TimerDisposable : IDisposable
    {
        private readonly Stopwatch _stopwatch;
        private readonly Action<long> _onStop;
        private int _stopped;

        public TimerDisposable(Stopwatch stopwatch, Action<long> onStop)
        {
            _stopwatch = stopwatch;
            _onStop = onStop;
        }

        public void Dispose()
        {
            // Only the first Dispose records a sample. Repeated or concurrent disposals see 1 and
            // return.
            if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
            _stopwatch.Stop();
            // ElapsedMilliseconds is a whole number, so operations under 1 ms are recorded as 0.
            _onStop(_stopwatch.ElapsedMilliseconds);
        }
    }

    private sealed class NoopDisposable : IDisposable
    {
        public void Dispose() { }
    }
}
