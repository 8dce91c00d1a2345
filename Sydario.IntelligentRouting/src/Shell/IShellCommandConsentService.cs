namespace Sydario.IntelligentRouting.Shell;

/// <summary>Asks the user before a risky command runs and when a command outlives its timeout.</summary>
public interface IShellCommandConsentService
{
    Task<bool> ConfirmAsync(ShellRiskLevel risk, string command, string cwd, string warning, CancellationToken cancellationToken = default);

    Task<ShellTimeoutChoice> AskTimeoutAsync(string command, TimeSpan elapsed, CancellationToken cancellationToken = default);
}
