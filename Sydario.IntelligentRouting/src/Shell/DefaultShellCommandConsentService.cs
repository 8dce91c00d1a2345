/*
 * Two consent policies for shell commands. The default policy approves only commands rated Safe
 * and answers every timeout prompt with Cancel. The null policy approves every command and always
 * answers Continue. Neither policy reads the command, the working directory, the warning or the
 * cancellation token.
 */
namespace Sydario.IntelligentRouting.Shell;

/// <summary>
/// 未注入真实 UI 时的默认策略：仅 Safe 自动放行；其余拒绝。
/// </summary>
public sealed class DefaultShellCommandConsentService : IShellCommandConsentService
{
    public const string MissingUiMessage = "需要用户确认但未配置确认服务";

    public Task<bool> ConfirmAsync(
        ShellRiskLevel risk,
        string command,
        string cwd,
        string warning,
        CancellationToken cancellationToken = default)
    {
        // Any risk level other than Safe returns false, because no interactive confirmation is
        // available to approve it.
        if (risk == ShellRiskLevel.Safe)
            return Task.FromResult(true);

        return Task.FromResult(false);
    }

    /// <summary>
    /// Under this policy a command that has run past its timeout is never allowed to keep running.
    /// </summary>
    public Task<ShellTimeoutChoice> AskTimeoutAsync(
        string command,
        TimeSpan elapsed,
        CancellationToken cancellationToken = default)
        => Task.FromResult(ShellTimeoutChoice.Cancel);
}

/// <summary>测试用：永远同意。</summary>
public sealed class NullShellCommandConsentService : IShellCommandConsentService
{
    public Task<bool> ConfirmAsync(
        ShellRiskLevel risk,
        string command,
        string cwd,
        string warning,
        CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    public Task<ShellTimeoutChoice> AskTimeoutAsync(
        string command,
        TimeSpan elapsed,
        CancellationToken cancellationToken = default)
        => Task.FromResult(ShellTimeoutChoice.Continue);
}
