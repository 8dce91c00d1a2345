namespace Sydario.App.Services;

/// <summary>One sample of the performance pane: GPU, memory, inference speed and containers.</summary>
public sealed class PerformanceMetrics
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string GpuName { get; init; } = string.Empty;
    /// <summary>GPU utilisation in percent.</summary>
    public double GpuUsage { get; init; }
    /// <summary>Display text, e.g. "54°C", or "-" when unknown.</summary>
    public string GpuTemperature { get; init; } = "-";
    /// <summary>GB.</summary>
    public double GpuMemoryUsed { get; init; }
    public double GpuMemoryTotal { get; init; }
    /// <summary>GB.</summary>
    public double SystemMemoryUsed { get; init; }
    public double SystemMemoryTotal { get; init; }
    /// <summary>Percent of physical memory in use.</summary>
    public double SystemMemoryUsage { get; init; }
    /// <summary>Estimated tokens per second of the recent model calls.</summary>
    public double ProcessingSpeed { get; init; }
    /// <summary>Average wall-clock milliseconds of the recent model calls.</summary>
    public double AverageLatency { get; init; }
    public int ActiveContainers { get; init; }
}

/// <summary>A hint derived from a <see cref="PerformanceMetrics"/> sample.</summary>
public sealed record OptimizationSuggestion(string Category, string Description);

/// <summary>Outcome of <see cref="PerformanceMonitoringService.RunBenchmarkAsync"/>.</summary>
public sealed class BenchmarkResult
{
    public bool Success { get; init; }
    public string ModelName { get; init; } = string.Empty;
    public TimeSpan Duration { get; init; }
    /// <summary>Estimated from the reply text (a word or a CJK character counts as one token).</summary>
    public int TokensGenerated { get; init; }
    public double TokensPerSecond { get; init; }
    public string? ErrorMessage { get; init; }
}
