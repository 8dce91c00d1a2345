/*
 * Runs a shell command typed by the user on the local machine. Execute_Click gets its services
 * from the app container and resolves the working directory with ResolveCwd. The risk classifier
 * then rates the command, and the consent service asks the user before anything starts. The
 * request then goes to the executor with a 60-second timeout, and the outcome is shown as text
 * built by FormatResult. _busy and _cts belong to the single run in progress: they are set just
 * before execution, reset in finally, and OnClosed cancels a run that is still going. The
 * constructor and Prefill only fill the inputs, so nothing runs until the user clicks execute.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using Sydario.App.Services;
using Sydario.App.Utils;
using Sydario.IntelligentRouting.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App;

/// <summary>
/// 快捷工具：手动在本地执行 shell 命令并查看 stdout/stderr。
/// </summary>
public partial class ShellCommandExecuteWindow : Window
{
    /// <summary>
    /// Exists only while a run is in progress; it is disposed and nulled in finally and cancelled
    /// from OnClosed.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Ignores repeated clicks once execution has started; the button is also disabled for that
    /// span.
    /// </summary>
    private bool _busy;

    /// <param name="prefillCommand">预填的命令（仅输入框预填，不自动执行）</param>
    /// <param name="prefillCwd">预填的工作目录</param>
    public ShellCommandExecuteWindow(Window? owner = null, string? prefillCommand = null, string? prefillCwd = null)
    {
        InitializeComponent();
        Owner = owner;

        // 默认工作目录：用户"我的文档/Sydario"。
        // 若传入预填目录，则优先使用预填值。
        var defaultCwd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Sydario");
        try
        {
            // Failure is ignored here; the box still shows this path, and ResolveCwd tries again
            // when a command runs.
            Directory.CreateDirectory(defaultCwd);
        }
        catch
        {
            // ignore
        }
        // A blank prefill counts as none.
        CwdBox.Text = string.IsNullOrWhiteSpace(prefillCwd) ? defaultCwd : prefillCwd;

        // 预填命令（仅填入,等用户主动点「执行」），便于「再次执行」
        if (!string.IsNullOrWhiteSpace(prefillCommand))
        {
            CommandBox.Text = prefillCommand;
        }
    }

    /// <summary>
    /// 从历史查看窗口点「再次执行」时调用：更新输入框内容与工作目录。
    /// 不会自动触发执行,由用户点「执行」确认。
    /// </summary>
    public void Prefill(string? command, string? cwd)
    {
        // Blank arguments keep the current text, so Prefill never clears a field.
        if (!string.IsNullOrWhiteSpace(command))
        {
            CommandBox.Text = command;
        }
        if (!string.IsNullOrWhiteSpace(cwd))
        {
            CwdBox.Text = cwd;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Execute_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // The trimmed text is what gets classified, confirmed and executed.
        var command = (CommandBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(command))
        {
            MessageBox.Show("请输入要执行的命令。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var app = System.Windows.Application.Current as App;
        if (app == null)
        {
            return;
        }
        var classifier = app.Services.GetService<IShellRiskClassifier>();
        var consent = app.Services.GetService<IShellCommandConsentService>();
        var executor = app.Services.GetService<IShellCommandExecutor>();
        // If any of the three is missing, the method stops before anything runs.
        if (classifier == null || consent == null || executor == null)
        {
            MessageBox.Show("Shell 命令服务未注册。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var cwdText = CwdBox.Text?.Trim();
        var resolvedCwd = ResolveCwd(cwdText);
        // The resolved absolute path is written back, so the box shows the directory actually
        // used; for example, a relative "work" becomes a full path under the process's current
        // directory.
        CwdBox.Text = resolvedCwd;

        // 快捷工具：60秒超时
        var timeout = TimeSpan.FromSeconds(60);

        // Classification, warning and execution all use the same resolved directory.
        var risk = classifier.Classify(command, resolvedCwd);
        var warning = classifier.BuildRiskWarning(risk, command, resolvedCwd);
        var approved = await consent.ConfirmAsync(risk, command, resolvedCwd, warning);
        // If the user declines, only the progress text changes; no busy state is set and nothing
        // runs.
        if (!approved)
        {
            ProgressText.Text = "已取消";
            return;
        }

        // Uses the same "default_user" fallback the history window applies when listing runs.
        var userId = app.Services.GetService<ILocalUserIdentityService>()?.UserId ?? "default_user";

        // Each of these is undone in finally, whatever the outcome.
        _busy = true;
        _cts = new CancellationTokenSource();
        ExecuteButton.IsEnabled = false;
        ProgressText.Text = "正在执行…";
        ResultBox.Text = string.Empty;

        try
        {
            // Consent was already obtained above, so the request carries SkipConsent = true, and
            // TriggerSource "quick_tool" is the value the history list shows as 快捷工具.
            var request = new ShellCommandRequest
            {
                Command = command,
                WorkingDirectory = resolvedCwd,
                Timeout = timeout,
                UserId = userId,
                TriggerSource = "quick_tool",
                SkipConsent = true
            };

            // Dispatcher.Invoke applies the update on the window's thread, whichever thread
            // reports progress; when Message is blank, the phase name is shown instead.
            void OnProgress(ShellCommandProgress progress)
            {
                var text = string.IsNullOrWhiteSpace(progress.Message) ? progress.Phase : progress.Message;
                Dispatcher.Invoke(() => ProgressText.Text = text);
            }

            var result = await executor.ExecuteAsync(request, OnProgress, _cts.Token);
            ResultBox.Text = FormatResult(result);
            // Example: status Completed with exit code 0 gives "完成 · 状态 Completed · 退出码 0"; with
            // no exit code, that segment is left out.
            ProgressText.Text = $"完成 · 状态 {result.Status}" + (result.ExitCode.HasValue ? $" · 退出码 {result.ExitCode}" : string.Empty);
        }
        catch (OperationCanceledException)
        {
            // Cancellation can come through _cts, which OnClosed cancels.
            ProgressText.Text = "已取消";
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "执行 shell 命令失败");
            ProgressText.Text = "执行失败";
            ResultBox.Text = ex.Message;
        }
        finally
        {
            _busy = false;
            ExecuteButton.IsEnabled = true;
            // The source is nulled after disposal so that OnClosed after a finished run has
            // nothing to cancel.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// A non-blank path is made absolute and created if missing. Any failure there falls back to My
    /// Documents\Sydario.
    /// </summary>
    private static string ResolveCwd(string? text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // Relative paths resolve against the process's current directory, and the
                // directory is created so the executor gets an existing path.
                var full = Path.GetFullPath(text.Trim());
                Directory.CreateDirectory(full);
                return full;
            }
            catch
            {
                // fallback 到默认目录
            }
        }
        // Reached for blank input or any error above; this creation is not guarded.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Sydario");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Builds header lines first, where exit code, error and directory warning appear only when
    /// present, then the stdout and stderr sections, each with an empty placeholder and a
    /// truncation note.
    /// </summary>
    private static string FormatResult(ShellCommandResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"状态: {result.Status}");
        if (result.ExitCode.HasValue)
        {
            sb.AppendLine($"退出码: {result.ExitCode}");
        }
        sb.AppendLine($"耗时: {result.DurationMs} ms");
        sb.AppendLine($"工作目录: {result.WorkingDirectory}");
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            sb.AppendLine($"错误: {result.ErrorMessage}");
        }
        if (!string.IsNullOrWhiteSpace(result.SensitivePathWarning))
        {
            sb.AppendLine($"目录警告: {result.SensitivePathWarning}");
        }
        sb.AppendLine();
        sb.AppendLine("—— stdout ——");
        sb.AppendLine(string.IsNullOrEmpty(result.Stdout) ? "(空)" : result.Stdout);
        if (result.StdoutTruncated)
        {
            sb.AppendLine("[stdout 已截断]");
        }
        sb.AppendLine();
        sb.AppendLine("—— stderr ——");
        sb.AppendLine(string.IsNullOrEmpty(result.Stderr) ? "(空)" : result.Stderr);
        if (result.StderrTruncated)
        {
            sb.AppendLine("[stderr 已截断]");
        }
        return sb.ToString();
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // Exceptions from Cancel are swallowed so that base.OnClosed is always reached.
            _cts?.Cancel();
        }
        catch
        {
            // ignore
        }
        base.OnClosed(e);
    }
}
