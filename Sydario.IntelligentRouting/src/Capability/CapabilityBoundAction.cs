namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// What <see cref="CapabilityBoundGate"/> did to a router decision.
/// </summary>
public enum CapabilityBoundAction
{
    /// <summary>The decision was left as the router made it.</summary>
    None,

    /// <summary>Replaced by an honest refusal (the capability is not available).</summary>
    Refuse,

    /// <summary>Replaced by a call of the tool that holds the facts.</summary>
    ForceTool,

    /// <summary>Replaced by an answer composed from this turn's tool results.</summary>
    GroundedCompose
}
