namespace Sydario.IntelligentRouting.AB;

/// <summary>The running routing-level A/B experiment (a row of ab_experiments).</summary>
public sealed class ActiveAbExperiment
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ModelA { get; set; } = string.Empty;
    public string ModelB { get; set; } = string.Empty;
    /// <summary>Share of users sent to variant "a", 0..1.</summary>
    public float TrafficSplitA { get; set; } = 0.5f;
}

/// <summary>Sample statistics of one experiment, per variant.</summary>
public sealed class AbExperimentStats
{
    public Guid ExperimentId { get; set; }
    public VariantStats? VariantA { get; set; }
    public VariantStats? VariantB { get; set; }
}

/// <summary>Sample statistics of one variant.</summary>
public sealed class VariantStats
{
    public string Variant { get; set; } = string.Empty;
    public int TotalSamples { get; set; }
    public double AvgLatencyMs { get; set; }
    /// <summary>Mean user feedback in [-1, 1]; samples without feedback count as 0.</summary>
    public double AvgFeedback { get; set; }
}
