namespace Sydario.IntelligentRouting.Evolution;

/// <summary>
/// Evolves the user's routing strategy: records signals, drafts proposals, tests them in a
/// sandbox and publishes them.
/// </summary>
public interface IRoutingEvolutionService
{
    /// <summary>Records an evolution signal (best effort).</summary>
    Task RecordSignalAsync(
        string userId,
        string signalType,
        object? payload,
        CancellationToken cancellationToken = default);

    /// <summary>Drafts a strategy proposal for the user; Guid.Empty when none was created.</summary>
    Task<Guid> CreateProposalAsync(
        string userId,
        string? preferredPersonaTone = null,
        CancellationToken cancellationToken = default);

    /// <summary>Runs the proposal against the sandbox checks.</summary>
    Task<RoutingEvolutionSandboxReport> RunSandboxAsync(
        Guid proposalId,
        CancellationToken cancellationToken = default);

    /// <summary>Publishes the proposal; true when it was published.</summary>
    Task<bool> PublishAsync(Guid proposalId, CancellationToken cancellationToken = default);
}
