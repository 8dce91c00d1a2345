namespace Sydario.IntelligentRouting.Shell;

/// <summary>Runs shell commands with risk classing, consent, timeout and a run record.</summary>
public interface IShellCommandExecutor
{
    Task<ShellCommandResult> ExecuteAsync(
        ShellCommandRequest request,
        Action<ShellCommandProgress>? onProgress = null,
        CancellationToken cancellationToken = default);
}
