namespace Sydario.IntelligentRouting.Profile;

/// <summary>Stores the layers of each user's agent profile.</summary>
public interface IAgentProfileRepository
{
    /// <summary>Creates the storage if missing.</summary>
    Task EnsureSchemaSeededAsync(CancellationToken cancellationToken = default);

    /// <summary>Gives a user without layers the default ones.</summary>
    Task EnsureUserSeedAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>The user's active layers in the scope, oldest first.</summary>
    Task<IReadOnlyList<AgentProfileLayer>> GetActiveLayersAsync(string userId, string scope, CancellationToken cancellationToken = default);

    /// <summary>Makes the layer the active one of its user, key and scope; the previous one stays as history.</summary>
    Task UpsertLayerAsync(AgentProfileLayer layer, CancellationToken cancellationToken = default);

    /// <summary>Layers of one key, newest first, active and replaced ones alike.</summary>
    Task<IReadOnlyList<AgentProfileLayer>> GetLayerHistoryAsync(string userId, string layerKey, int limit, CancellationToken cancellationToken = default);
}
