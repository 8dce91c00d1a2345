/*
 * Holds one point-in-time set of memory request counts, cache hit statistics, latency percentiles
 * in milliseconds, and throughput.
 */
namespace Sydario.Memory.Diagnostics;

public sealed class MemoryMetricsSnapshot
{
    public long TotalRequests { get; set; }
    public long CacheHits { get; set; }
    public long CacheMisses { get; set; }
    public double CacheHitRate { get; set; }
    public double P50Ms { get; set; }
    public double P90Ms { get; set; }
    public double P99Ms { get; set; }
    public double ThroughputPerSec { get; set; }
}
