namespace Sydario.IntelligentRouting.Policy;

/// <summary>
/// Supplies the routing strategy pack in force for a user (factory defaults merged with the
/// user's overrides).
/// </summary>
public interface IRoutingStrategyProvider
{
    /// <summary>The effective strategy pack for the user.</summary>
    Task<RoutingStrategyPack> GetEffectivePackAsync(string userId, CancellationToken cancellationToken = default);
}
