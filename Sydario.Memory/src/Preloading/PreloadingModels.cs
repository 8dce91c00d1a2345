using System;
using System.Collections.Generic;

namespace Sydario.Memory.Preloading;

/// <summary>
/// 预加载上下文
/// </summary>
public class PreloadContext
{
    /// <summary>
    /// 预加载策略
    /// </summary>
    public PreloadStrategy Strategy { get; set; }

    /// <summary>
    /// 最大预加载数量
    /// </summary>
    public int MaxCount { get; set; } = 50;

    /// <summary>
    /// 预加载优先级
    /// </summary>
    public PreloadPriority Priority { get; set; } = PreloadPriority.Medium;

    /// <summary>
    /// 时间限制
    /// </summary>
    public TimeSpan TimeLimit { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 是否启用并行处理
    /// </summary>
    public bool EnableParallel { get; set; } = true;

    /// <summary>
    /// 过滤标签
    /// </summary>
    public string[]? Tags { get; set; }

    /// <summary>
    /// 过滤类型
    /// </summary>
    public string[]? Types { get; set; }

    /// <summary>
    /// 过滤重要性
    /// </summary>
    public string[]? ImportanceLevels { get; set; }

    /// <summary>
    /// 时间范围
    /// </summary>
    public TimeRange? TimeRange { get; set; }

    /// <summary>
    /// 扩展属性
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}

/// <summary>
/// 预加载结果
/// </summary>
public class PreloadResult
{
    /// <summary>
    /// 预加载是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 预加载的记忆ID列表
    /// </summary>
    public string[] PreloadedMemoryIds { get; set; } = Array.Empty<string>();

    /// <summary>
    /// 预加载数量
    /// </summary>
    public int PreloadedCount { get; set; }

    /// <summary>
    /// 预加载耗时
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// 使用的策略
    /// </summary>
    public PreloadStrategy Strategy { get; set; }

    /// <summary>
    /// 预加载指标
    /// </summary>
    public PreloadMetrics Metrics { get; set; } = new();

    /// <summary>
    /// 错误消息
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 预加载时间
    /// </summary>
    public DateTime PreloadedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// 预加载指标
/// </summary>
public class PreloadMetrics
{
    /// <summary>
    /// 缓存命中数
    /// </summary>
    public int CacheHits { get; set; }

    /// <summary>
    /// 缓存未命中数
    /// </summary>
    public int CacheMisses { get; set; }

    /// <summary>
    /// 数据库查询数
    /// </summary>
    public int DatabaseQueries { get; set; }

    /// <summary>
    /// 向量查询数
    /// </summary>
    public int VectorQueries { get; set; }

    /// <summary>
    /// 并行任务数
    /// </summary>
    public int ParallelTasks { get; set; }

    /// <summary>
    /// 预加载准确率
    /// </summary>
    public double Accuracy { get; set; }

    /// <summary>
    /// 预加载效率
    /// </summary>
    public double Efficiency { get; set; }
}

/// <summary>
/// 预加载统计信息
/// </summary>
public class PreloadStatistics
{
    /// <summary>
    /// 总预加载次数
    /// </summary>
    public long TotalPreloads { get; set; }

    /// <summary>
    /// 成功预加载次数
    /// </summary>
    public long SuccessfulPreloads { get; set; }

    /// <summary>
    /// 失败预加载次数
    /// </summary>
    public long FailedPreloads { get; set; }

    /// <summary>
    /// 平均预加载时间
    /// </summary>
    public TimeSpan AveragePreloadTime { get; set; }

    /// <summary>
    /// 平均预加载数量
    /// </summary>
    public double AveragePreloadCount { get; set; }

    /// <summary>
    /// 缓存命中率
    /// </summary>
    public double CacheHitRate { get; set; }

    /// <summary>
    /// 预加载准确率
    /// </summary>
    public double Accuracy { get; set; }

    /// <summary>
    /// 预加载效率
    /// </summary>
    public double Efficiency { get; set; }

    /// <summary>
    /// 统计更新时间
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// 时间范围
/// </summary>
public class TimeRange
{
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// 持续时间
    /// </summary>
    public TimeSpan? Duration { get; set; }
}
