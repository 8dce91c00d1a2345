/*
 * Asks the user, through modal Windows message boxes, whether a risky shell command may run and
 * whether a command that is taking too long should keep waiting. Safe commands pass without a
 * prompt. Every prompt goes through InvokeOnUiAsync, which runs it on the WPF UI thread, and a Yes
 * answer means approve or continue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Sydario.IntelligentRouting.Shell;

namespace Sydario.App.Services;

/// <summary>
/// Shell 风险命令确认 —— 用 Windows 弹窗把最终决定权交给用户。
/// </summary>
public sealed class ShellCommandConsentService : IShellCommandConsentService
{
    public Task<bool> ConfirmAsync(ShellRiskLevel risk, string command, string cwd, string warning, CancellationToken cancellationToken = default)
    {
        // Only Safe skips the prompt; any other level that is not High gets the medium-risk
        // wording, icon and title below.
        if (risk == ShellRiskLevel.Safe)
        {
            return Task.FromResult(true);
        }

        return InvokeOnUiAsync(() =>
        {
            var riskText = risk == ShellRiskLevel.High ? "【高风险】" : "【中风险】";
            var title = risk == ShellRiskLevel.High ? "⚠ 高风险命令确认" : "⚠ 中风险命令确认";
            var icon = risk == ShellRiskLevel.High ? MessageBoxImage.Error : MessageBoxImage.Warning;
            var msg = $"{riskText}\n\n" +
                      $"命令：\n{command}\n\n" +
                      $"工作目录：\n{cwd}\n\n" +
                      $"{warning}\n\n" +
                      "是否继续执行？最终决定权在你。";
            var result = MessageBox.Show(msg, title, MessageBoxButton.YesNo, icon);
            return result == MessageBoxResult.Yes;
        }, cancellationToken);
    }

    public Task<ShellTimeoutChoice> AskTimeoutAsync(string command, TimeSpan elapsed, CancellationToken cancellationToken = default)
    {
        return InvokeOnUiAsync(() =>
        {
            var preview = command.Length > 120 ? command.Substring(0, 120) + "…" : command;
            // The preview keeps the first 120 characters plus an ellipsis. mm\:ss shows only the
            // minutes and seconds parts, so 1h05m30s appears as 05:30.
            var msg = $"命令已运行 {elapsed:mm\\:ss} 仍未结束：\n\n{preview}\n\n" +
                      "选择「是」继续等待，「否」取消。";
            var result = MessageBox.Show(msg, "命令执行超时", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            return result == MessageBoxResult.Yes
                ? ShellTimeoutChoice.Continue
                : ShellTimeoutChoice.Cancel;
        }, cancellationToken);
    }

    /// <summary>
    /// If there is no WPF dispatcher, or the caller already owns it, the dialog runs inline;
    /// otherwise it is queued on the dispatcher. Cancellation is checked once up front and then
    /// passed to InvokeAsync.
    /// </summary>
    private static Task<T> InvokeOnUiAsync<T>(Func<T> action, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return Task.FromResult(action());
        }
        return dispatcher.CheckAccess()
            ? Task.FromResult(action())
            : dispatcher.InvokeAsync(action, DispatcherPriority.Normal, cancellationToken).Task;
    }
}
