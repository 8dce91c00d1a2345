/*
 * Keeps four process-wide counters for vector search outcomes in static fields, updated with
 * Interlocked calls so any thread can add to them without a lock. Callers bump counters through
 * the Inc and Add methods and read them through GetSnapshot, which copies each value into an
 * immutable Snapshot. StartScope hands out a disposable struct that times a block with a
 * stopwatch.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Sydario.Memory.Monitoring;

/// <summary>
/// 向量检索指标记录器（极简实现）。
/// - VectorZeroResult：向量检索从 Milvus 返回 0 条存储记录并触发 PG 回退的计数
/// - PgFallbackCount：回退调用的精确总数
/// - HexIdFilteredCount：被 HasHexId 过滤掉的无效向量行计数
/// - VectorHitCount：有效向量命中条数
/// </summary>
public static class MetricsRecorder
{
    // 使用 Interlocked 保证线程安全
    private static long _vectorZeroResult;
    private static long _pgFallbackCount;
    private static long _hexIdFilteredCount;
    private static long _vectorHitCount;

    /// <summary>增加向量检索零结果次数</summary>
    public static void IncVectorZeroResult() => Interlocked.Increment(ref _vectorZeroResult);

    /// <summary>增加 PG 回退次数</summary>
    public static void IncPgFallback() => Interlocked.Increment(ref _pgFallbackCount);

    /// <summary>增加 HasHexId 过滤行数</summary>
    public static void AddHexFiltered(int count)
    {
        // Zero and negative counts are dropped, so the running totals only grow;
        // AddHexFiltered(-3) leaves the total unchanged.
        if (count <= 0) return;
        Interlocked.Add(ref _hexIdFilteredCount, count);
    }

    /// <summary>增加向量命中行数</summary>
    public static void AddVectorHits(int count)
    {
        if (count <= 0) return;
        Interlocked.Add(ref _vectorHitCount, count);
    }

    /// <summary>
    /// 启动一个“检索请求”计时/统计的作用域。
    /// 使用建议：using var _ = MetricsRecorder.StartScope() { ...检索逻辑... }
    /// </summary>
    public static MetricsScope StartScope() => new MetricsScope();

    /// <summary>
    /// 取快照（用于暴露/记录）。
    /// </summary>
    public static Snapshot GetSnapshot()
        => new Snapshot(
            Interlocked.Read(ref _vectorZeroResult),
            Interlocked.Read(ref _pgFallbackCount),
            Interlocked.Read(ref _hexIdFilteredCount),
            Interlocked.Read(ref _vectorHitCount)
        );

    /// <summary>轻量作用域结构体</summary>
    public readonly struct MetricsScope : IDisposable
    {
        private readonly Stopwatch _sw;

        /// <summary>
        /// A struct with a parameterless constructor: new MetricsScope() and StartScope start the
        /// clock, but default(MetricsScope) skips the constructor and leaves _sw null, which
        /// Dispose does not check.
        /// </summary>
        public MetricsScope()
        {
            _sw = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            _sw.Stop();
            // 这里故意不做指标上报到日志/Gauge，以免强耦合某个日志框架
        }
    }

    public readonly struct Snapshot
    {
        public readonly long VectorZeroResult;
        public readonly long PgFallbackCount;
        public readonly long HexIdFilteredCount;
        public readonly long VectorHitCount;

        /// <summary>
        /// GetSnapshot reads each field atomically on its own, so an increment landing between two
        /// reads can show in one field and not yet in another.
        /// </summary>
        public Snapshot(long vz, long pg, long hex, long hits)
        {
            VectorZeroResult = vz;
            PgFallbackCount = pg;
            HexIdFilteredCount = hex;
            VectorHitCount = hits;
        }
    }
}
