namespace Sydario.IntelligentRouting.Evolution;

/// <summary>Settings of routing evolution (proposals from feedback, sandbox, publishing).</summary>
public sealed class EvolutionOptions
{
    /// <summary>Proposals plus signals a user may produce per calendar week.</summary>
    public int MaxProposalsPerWeek { get; set; } = 20;

    /// <summary>A thumbs-down creates an evolution proposal right away.</summary>
    public bool AutoCreateProposalOnNegativeFeedback { get; set; } = true;

    /// <summary>A proposal that passes the sandbox is published without the user.</summary>
    public bool AutoPublishLowRiskAfterSandbox { get; set; } = true;

    /// <summary>When set, nothing is published automatically.</summary>
    public bool RequireManualPublish { get; set; }
}
