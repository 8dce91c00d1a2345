/*
 * Keeps five running counters of how routing turns ended, each incremented under one shared lock.
 * Snapshot copies all five under that same lock, so a reader never sees a partly updated set. The
 * counters only grow; nothing resets them.
 */
namespace Sydario.IntelligentRouting.Core;

/// <summary>
/// 进程内增长指标（自开发；Evolution 模块复用口径）。
/// </summary>
public sealed class GrowthRuntimeMetrics
{
    private readonly object _gate = new();
    private long _reflexHits;
    private long _reflexBlocked;
    private long _toolCalls;
    private long _llmFallbacks;
    private long _factRefuse;

    public void RecordReflexHit()
    {
        lock (_gate) { _reflexHits++; }
    }

    public void RecordReflexBlocked()
    {
        lock (_gate) { _reflexBlocked++; }
    }

    public void RecordToolCall()
    {
        lock (_gate) { _toolCalls++; }
    }

    public void RecordLlmFallback()
    {
        lock (_gate) { _llmFallbacks++; }
    }

    public void RecordFactRefuse()
    {
        lock (_gate) { _factRefuse++; }
    }

    public GrowthRuntimeSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new GrowthRuntimeSnapshot(
                _reflexHits,
                _reflexBlocked,
                _toolCalls,
                _llmFallbacks,
                _factRefuse);
        }
    }
}
