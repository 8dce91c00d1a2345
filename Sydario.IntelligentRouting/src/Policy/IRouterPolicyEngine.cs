using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Policy;

/// <summary>
/// L0 policy engine: matches user input against the active strategy pack's rules before any
/// model is asked.
/// </summary>
public interface IRouterPolicyEngine
{
    /// <summary>Replaces the active strategy pack.</summary>
    void SetActivePack(RoutingStrategyPack pack);

    /// <summary>Loads the user's effective strategy pack as the active one.</summary>
    Task PrepareForUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>Tries the active pack's rules on the input; true with a decision on a match.</summary>
    bool TryMatch(string userInput, out RouterDecision decision);
}
