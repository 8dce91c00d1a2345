namespace Sydario.IntelligentRouting.Profile;

/// <summary>The assistant's name and how it addresses the user, per user.</summary>
public interface IAgentIdentityService
{
    /// <summary>Current names; product defaults when none is set.</summary>
    Task<(string AgentName, string UserAddress)> GetIdentityAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>Stores the assistant's name; a blank or invalid name is refused with ArgumentException.</summary>
    Task SetAgentNameAsync(string userId, string name, CancellationToken cancellationToken = default);

    /// <summary>Stores how the user is addressed; a blank or invalid name is refused with ArgumentException.</summary>
    Task SetUserAddressAsync(string userId, string address, CancellationToken cancellationToken = default);

    /// <summary>Earlier and current assistant names, newest first, without repeats.</summary>
    Task<IReadOnlyList<string>> GetAgentNameHistoryAsync(string userId, int limit, CancellationToken cancellationToken = default);

    /// <summary>Earlier and current user addresses, newest first, without repeats.</summary>
    Task<IReadOnlyList<string>> GetUserAddressHistoryAsync(string userId, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a rename proposal without writing anything; null for a blank user or an invalid name.
    /// </summary>
    Task<IdentityRenameResult?> ProposeRenameAsync(string userId, IdentityRenameKind kind, string newName, CancellationToken cancellationToken = default);
}
