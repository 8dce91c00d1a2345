namespace Sydario.IntelligentRouting.Profile;

/// <summary>
/// One layer of a user's agent profile (identity, reply style, bond, habits); the content is JSON.
/// </summary>
public sealed class AgentProfileLayer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserId { get; set; } = string.Empty;
    /// <summary>Key from <see cref="AgentProfileKeys"/>, e.g. identity.agent_name.</summary>
    public string LayerKey { get; set; } = string.Empty;
    public string Scope { get; set; } = "global";
    public string ContentJson { get; set; } = "{}";
    /// <summary>Who wrote it: seed, user_confirmed, feedback_style, strategy_evolution ...</summary>
    public string Source { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
