/*
 * Keeps shell run records: a run is inserted once, then updated by its id when it ends. Per-user
 * listing takes a limit, 50 by default.
 */
namespace Sydario.IntelligentRouting.Shell;

/// <summary>Persisted history of shell command runs.</summary>
public interface IShellCommandRunStore
{
    Task InsertAsync(ShellCommandRunRecord run, CancellationToken cancellationToken = default);

    Task UpdateAsync(ShellCommandRunRecord run, CancellationToken cancellationToken = default);

    Task<ShellCommandRunRecord?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ShellCommandRunRecord>> ListByUserAsync(string userId, int limit = 50, CancellationToken cancellationToken = default);
}
