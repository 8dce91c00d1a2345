/*
 * Runs one command line through cmd.exe and keeps a history record of it. ExecuteAsync normalizes
 * the command and directory and classes the risk. It stops early for an empty command, which
 * leaves no record, and for a missing directory or a refused consent, each inserted once in its
 * final state. Otherwise it inserts a running record and hands off to RunProcessAsync, which waits
 * in timeout-sized slices and asks the consent service after each one. It then writes the full
 * output to a log file and updates the same record. Store writes and progress callbacks swallow
 * their own failures, so neither can end a run.
 */
using System.ComponentModel;
using System.Diagnostics;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Shell;

/// <summary>
/// Runs a command through the Windows shell (<c>cmd.exe /c COMMAND</c>): classes its risk, asks
/// consent (a refusal is recorded and nothing runs), enforces the timeout, keeps the full output
/// in a log file per run and the (cut) output, exit code and log path in the run store.
/// </summary>
public sealed class ShellCommandExecutor : IShellCommandExecutor
{
    /// <summary>Characters of each stream kept in the result and the run record.</summary>
    public const int MaxCapturedChars = 16_000;

    private readonly IShellRiskClassifier _classifier;
    private readonly IShellCommandConsentService _consent;
    private readonly IShellCommandRunStore _runStore;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Folder for per-run log files; the constructor defaults it to a sydario/shell-logs folder
    /// under the temp path.
    /// </summary>
    private readonly string _logsDirectory;

    public ShellCommandExecutor(
        IShellRiskClassifier classifier,
        IShellCommandConsentService consent,
        IShellCommandRunStore runStore,
        IWslContainerdLogger logger,
        string? logsDirectory = null)
    {
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _runStore = runStore ?? throw new ArgumentNullException(nameof(runStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _logsDirectory = string.IsNullOrWhiteSpace(logsDirectory)
            ? Path.Combine(Path.GetTempPath(), "sydario", "shell-logs")
            : logsDirectory;
    }

    public async Task<ShellCommandResult> ExecuteAsync(
        ShellCommandRequest request,
        Action<ShellCommandProgress>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null command becomes empty and is rejected below; a blank directory falls back to the
        // user profile folder.
        var command = (request.Command ?? string.Empty).Trim();
        var cwd = string.IsNullOrWhiteSpace(request.WorkingDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : request.WorkingDirectory.Trim();
        // RunId is set once and reused as the record id and in the log file name, so a history row
        // and its log can be matched.
        var result = new ShellCommandResult
        {
            RunId = Guid.NewGuid(),
            Command = command,
            WorkingDirectory = cwd
        };

        // An empty command returns before classification or any store write, so it leaves no
        // history record.
        if (command.Length == 0)
        {
            result.ErrorMessage = "命令为空。";
            return result;
        }

        result.RiskLevel = _classifier.Classify(command, cwd);
        result.SensitivePathWarning = _classifier.GetSensitivePathWarning(cwd);
        // A blank user id is stored as a fixed default user; status, output and timing reach the
        // record only through FinishRecordAsync.
        var record = new ShellCommandRunRecord
        {
            Id = result.RunId,
            UserId = string.IsNullOrWhiteSpace(request.UserId) ? "default_user" : request.UserId,
            Command = command,
            Cwd = cwd,
            RiskLevel = result.RiskLevel.ToString(),
            TriggerSource = request.TriggerSource,
            CreatedAt = DateTime.UtcNow
        };

        // A missing directory is recorded at once with its error message, and no consent is asked
        // and no process starts.
        if (!Directory.Exists(cwd))
        {
            result.ErrorMessage = $"工作目录不存在：{cwd}";
            await FinishRecordAsync(record, result, insert: true).ConfigureAwait(false);
            return result;
        }

        // SkipConsent bypasses both the warning text and the consent prompt.
        if (!request.SkipConsent)
        {
            var warning = _classifier.BuildRiskWarning(result.RiskLevel, command, cwd);
            var approved = await _consent.ConfirmAsync(result.RiskLevel, command, cwd, warning, cancellationToken).ConfigureAwait(false);
            // A refusal is written as one complete insert, because no running record exists yet.
            if (!approved)
            {
                result.Status = "rejected";
                result.ErrorMessage = "命令未获用户确认，已取消执行。";
                await FinishRecordAsync(record, result, insert: true).ConfigureAwait(false);
                _logger.LogInformation("shell 命令被拒绝 risk={Risk}: {Command}", result.RiskLevel, command);
                return result;
            }
        }

        // Safe commands run without asking; any other level ran only after a yes.
        result.ConfirmedByUser = result.RiskLevel != ShellRiskLevel.Safe;
        record.ConfirmedByUser = result.ConfirmedByUser;
        // The record is inserted as running before the process starts, so an in-flight run shows
        // in history; FinishRecordAsync later updates that same row.
        record.Status = "running";
        record.StartedAt = DateTime.UtcNow;
        await SafeStoreAsync(() => _runStore.InsertAsync(record)).ConfigureAwait(false);

        Report(onProgress, "started", $"正在执行：{command}");
        // RunProcessAsync fills status, exit code, duration and the cut output on the result, and
        // returns the uncut output for the log file.
        var (fullOut, fullErr) = await RunProcessAsync(request, command, cwd, result, onProgress, cancellationToken).ConfigureAwait(false);

        // The log is written even when the process failed to start, in which case both streams are
        // empty. A null path means writing failed; it is set before the update so the record
        // points at the log.
        result.FullLogPath = WriteLog(result, fullOut, fullErr);
        await FinishRecordAsync(record, result, insert: false).ConfigureAwait(false);
        Report(onProgress, "finished", $"执行结束：status={result.Status} exit={result.ExitCode?.ToString() ?? "n/a"}");
        _logger.LogInformation("shell 命令结束 status={Status} exit={Exit} ms={Ms}: {Command}",
            result.Status, result.ExitCode?.ToString() ?? "n/a", result.DurationMs, command);
        return result;
    }

    /// <summary>Runs the process, fills the result and returns the full, uncut output.</summary>
    private async Task<(string Out, string Err)> RunProcessAsync(
        ShellCommandRequest request,
        string command,
        string cwd,
        ShellCommandResult result,
        Action<ShellCommandProgress>? onProgress,
        CancellationToken cancellationToken)
    {
        // Output lines arrive on background callbacks, so each builder is locked on every append
        // and on the final read.
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            // cmd takes the rest of its command line after /c as the command, unquoted.
            Arguments = "/c " + command,
            WorkingDirectory = cwd,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var sw = Stopwatch.StartNew();
        using var process = new Process { StartInfo = psi };
        // A null Data marks the end of a stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };

        try
        {
            // If Start throws, the run ends as failed with empty output and no exit code, and the
            // process is never waited on.
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            result.Status = "failed";
            result.ErrorMessage = "无法启动 cmd.exe：" + ex.Message;
            result.DurationMs = (int)sw.ElapsedMilliseconds;
            return (string.Empty, string.Empty);
        }

        // Stdin is redirected and closed at once, so a command that reads input gets end-of-file
        // instead of blocking.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Zero or negative timeouts fall back to 120 seconds, and the same length is used for
        // every wait slice.
        var timeout = request.Timeout > TimeSpan.Zero ? request.Timeout : TimeSpan.FromSeconds(120);
        string? endStatus = null;
        try
        {
            // Each pass waits up to one timeout, and on expiry the user chooses between another
            // full slice and cancelling. With 120 s, two keep-waiting answers and then Cancel end
            // the wait after about 360 s plus answer time, as timed_out.
            while (true)
            {
                // A new linked source per pass restarts the slice timer while still following the
                // caller's token.
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                waitCts.CancelAfter(timeout);
                try
                {
                    // Also waits until both output streams are drained.
                    await process.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
                    break;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached only when the slice timer fired and the caller's token is still
                    // live; a caller cancellation skips this handler and reaches the outer catch.
                    Report(onProgress, "waiting", $"命令已运行 {sw.Elapsed:mm\\:ss}，仍未结束");
                    // Any choice other than Cancel loops into another full slice.
                    var choice = await _consent.AskTimeoutAsync(command, sw.Elapsed, cancellationToken).ConfigureAwait(false);
                    if (choice == ShellTimeoutChoice.Cancel)
                    {
                        endStatus = "timed_out";
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // An OperationCanceledException that escapes the loop, during a wait or from the
            // timeout prompt, ends the run as cancelled.
            endStatus = "cancelled";
        }

        // Both timed_out and cancelled kill the whole process tree and leave ExitCode unset.
        if (endStatus != null)
        {
            Kill(process);
            result.Status = endStatus;
            result.ErrorMessage = endStatus == "timed_out"
                ? $"命令超时（已等待 {(int)sw.Elapsed.TotalMilliseconds}ms），已终止。"
                : "命令已取消。";
        }
        else
        {
            // Any non-zero exit code maps to failed.
            result.ExitCode = process.ExitCode;
            result.Success = process.ExitCode == 0;
            result.Status = result.Success ? "completed" : "failed";
        }

        // Duration runs from just before start to exit or kill, including time spent in timeout
        // prompts.
        result.DurationMs = (int)sw.ElapsedMilliseconds;
        string outText, errText;
        // The locks keep a late callback from appending while the text is read.
        lock (stdout) outText = stdout.ToString();
        lock (stderr) errText = stderr.ToString();
        (result.Stdout, result.StdoutTruncated) = Cut(outText.TrimEnd('\r', '\n'));
        (result.Stderr, result.StderrTruncated) = Cut(errText.TrimEnd('\r', '\n'));
        // The returned text keeps its trailing newlines and is not cut; the copies on the result
        // are trimmed and cut to MaxCapturedChars per stream.
        return (outText, errText);
    }

    /// <summary>
    /// Writes a header of the run's fields followed by both full streams. Any failure is logged and
    /// yields null, so the run still finishes.
    /// </summary>
    private string? WriteLog(ShellCommandResult result, string outText, string errText)
    {
        try
        {
            Directory.CreateDirectory(_logsDirectory);
            // The name is the UTC time as yyyyMMdd-HHmmss, a dash, then the run id as 32 hex
            // digits without dashes.
            var path = Path.Combine(_logsDirectory, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{result.RunId:N}.log");
            var sb = new StringBuilder()
                .AppendLine($"command: {result.Command}")
                .AppendLine($"cwd: {result.WorkingDirectory}")
                .AppendLine($"risk: {result.RiskLevel}")
                .AppendLine($"status: {result.Status}")
                .AppendLine($"exit_code: {result.ExitCode?.ToString() ?? "n/a"}")
                .AppendLine($"duration_ms: {result.DurationMs}")
                .AppendLine("--- stdout ---")
                .Append(outText)
                .AppendLine("--- stderr ---")
                .Append(errText);
            File.WriteAllText(path, sb.ToString());
            return path;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("写入 shell 日志失败: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Copies the result's final state onto the record and writes it. The record is inserted for
    /// runs that stopped before the running insert and updated otherwise.
    /// </summary>
    private async Task FinishRecordAsync(ShellCommandRunRecord record, ShellCommandResult result, bool insert)
    {
        record.Status = result.Status;
        record.ExitCode = result.ExitCode;
        record.Stdout = result.Stdout;
        record.Stderr = result.Stderr;
        record.StdoutTruncated = result.StdoutTruncated;
        record.StderrTruncated = result.StderrTruncated;
        record.FullLogPath = result.FullLogPath;
        record.DurationMs = result.DurationMs;
        record.ConfirmedByUser = result.ConfirmedByUser;
        record.ErrorMessage = result.ErrorMessage;
        record.CompletedAt = DateTime.UtcNow;
        // Metadata carries only the sensitive path warning, serialized as null when there is none.
        record.MetadataJson = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["sensitive_path_warning"] = result.SensitivePathWarning
        });

        await SafeStoreAsync(() => insert ? _runStore.InsertAsync(record) : _runStore.UpdateAsync(record)).ConfigureAwait(false);
    }

    private async Task SafeStoreAsync(Func<Task> write)
    {
        // The run history must not stop or fail the command itself.
        try
        {
            await write().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the message is logged; the exception does not reach the caller.
            _logger.LogWarning("写入 shell_command_runs 失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Kills the process tree, then waits up to 5 seconds for exit; any exception is logged and
    /// ignored.
    /// </summary>
    private void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("终止 shell 进程失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// For example, a 20,000-character stream keeps its first 16,000 characters and is marked
    /// truncated, while exactly 16,000 is kept whole.
    /// </summary>
    private static (string Text, bool Truncated) Cut(string text)
        => text.Length <= MaxCapturedChars ? (text, false) : (text[..MaxCapturedChars], true);

    /// <summary>
    /// Progress is reported synchronously on the caller's thread of execution.
    /// </summary>
    private static void Report(Action<ShellCommandProgress>? onProgress, string phase, string message)
    {
        try
        {
            onProgress?.Invoke(new ShellCommandProgress { Phase = phase, Message = message });
        }
        catch
        {
            // A failing progress callback does not affect the command.
        }
    }
}
