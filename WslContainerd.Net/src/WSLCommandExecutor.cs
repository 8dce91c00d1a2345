/*
 * Runs arbitrary shell command strings in the configured WSL distribution as root through sh -c.
 * It returns success, stdout and normalised stderr as a tuple. ExecuteWSLCommandAsync waits
 * without a limit, ExecuteWSLCommandWithTimeoutAsync races exit against a millisecond delay, and
 * ExecuteCommandAsync keeps only the success flag. Each method reads both streams while the
 * process runs and turns exceptions into a failed tuple with the exception message as Error, so
 * callers check the flag instead of catching. Only the method without a timeout logs a failure
 * detail, which BuildFailureDetail builds from stdout and from stderr with known hint text
 * removed.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net
{
    /// <summary>
    /// WSL 命令执行器
    /// 负责执行 WSL 命令并处理输出
    /// </summary>
    internal sealed class WSLCommandExecutor
    {
        /// <summary>
        /// Options are read on every call, so the distribution name is not cached here.
        /// </summary>
        private readonly WslContainerdOptions _options;

        /// <summary>
        /// WSL distribution name
        /// </summary>
        public string DistributionName => _options.WslDistributionName;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="options">WSL Docker 配置选项</param>
        public WSLCommandExecutor(WslContainerdOptions options)
        {
            // Null options fail at construction instead of on the first command.
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// 执行WSL命令
        /// </summary>
        /// <param name="command">要执行的命令</param>
        /// <param name="logCallback">日志回调</param>
        /// <returns>是否成功</returns>
        public async Task<(bool Success, string Output, string Error)> ExecuteWSLCommandAsync(
            string command,
            Action<string>? logCallback = null)
        {
            try
            {
                // The raw command is echoed to the callback before it runs.
                logCallback?.Invoke($"[WSL] {command}");

                var psi = new ProcessStartInfo
                {
                    FileName = "wsl.exe",
                    // --exec so args are passed through; --user root for reliable ctr/nerdctl; --exec sh so redirects/pipes work.
                    // NOTE: nested shell means quotes inside `command` are still parsed by sh -c. Prefer single quotes inside.
                    Arguments = $"--distribution {_options.WslDistributionName} --user root --exec sh -c \"{command}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = WslProcessOutput.HostMessageEncoding
                };

                using var process = new Process { StartInfo = psi };
                process.Start();

                // Read streams while the process runs, then wait. ctr pull can exceed OS pipe buffer (~4KB);
                // waiting before drain can deadlock (process blocked on write, we block on exit).
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();

                var output = await outputTask;
                // Stderr is normalised before being logged or returned; stdout is returned
                // unchanged.
                var error = WslProcessOutput.NormalizeWslMessage(await errorTask);
                var success = process.ExitCode == 0;

                // Success is exit code 0 only. The detail is logged only on failure, and the
                // returned Error is still the normalised stderr even when BuildFailureDetail drops
                // it as a hint.
                if (!success)
                {
                    var detail = BuildFailureDetail(output, error);
                    if (!string.IsNullOrEmpty(detail))
                    {
                        logCallback?.Invoke($"[WSL] failed (exit {process.ExitCode}): {detail}");
                    }
                }
                return (success, output, error);
            }
            catch (Exception ex)
            {
                var errMsg = ex.Message;
                logCallback?.Invoke($"[WSL] exception: {errMsg}");
                // Exceptions, such as wsl.exe failing to start, return empty output and the
                // message as Error.
                return (false, string.Empty, errMsg);
            }
        }

        /// <summary>
        /// 执行WSL命令（带超时）
        /// </summary>
        /// <param name="command">要执行的命令</param>
        /// <param name="timeoutMs">超时时间（毫秒）</param>
        /// <param name="logCallback">日志回调</param>
        /// <returns>是否成功</returns>
        public async Task<(bool Success, string Output, string Error)> ExecuteWSLCommandWithTimeoutAsync(
            string command,
            int timeoutMs,
            Action<string>? logCallback = null)
        {
            try
            {
                // Same launch as ExecuteWSLCommandAsync, but the wait is bounded.
                logCallback?.Invoke($"[WSL] {command} (timeout {timeoutMs}ms)");

                var psi = new ProcessStartInfo
                {
                    FileName = "wsl.exe",
                    Arguments = $"--distribution {_options.WslDistributionName} --user root --exec sh -c \"{command}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = WslProcessOutput.HostMessageEncoding
                };

                using var process = new Process { StartInfo = psi };
                process.Start();

                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                // The delay sets the limit: Task.Delay(-1) waits forever, and other negative
                // values throw, which the catch returns as a failed tuple. Example: with timeoutMs
                // 5000 and the command still running at 5 s, the delay wins.
                var exitTask = process.WaitForExitAsync();

                // 等待进程完成或超时
                var completedTask = await Task.WhenAny(exitTask, Task.Delay(timeoutMs));

                // On timeout any partial output is discarded and only a timeout message comes
                // back; kill errors are swallowed.
                if (completedTask != exitTask)
                {
                    // 超时，强制终止进程
                    try { if (!process.HasExited) process.Kill(); } catch { /* ignore */ }
                    logCallback?.Invoke($"[WSL] timeout: {command}");
                    return (false, string.Empty, $"Command timed out ({timeoutMs}ms)");
                }

                var output = await outputTask;
                var error = WslProcessOutput.NormalizeWslMessage(await errorTask);
                // Already complete at this point; awaiting it surfaces any fault from the wait.
                await exitTask; // 确保已经完成

                // No failure detail is logged on this path, unlike in ExecuteWSLCommandAsync.
                return (process.ExitCode == 0, output, error);
            }
            catch (Exception ex)
            {
                var errMsg = ex.Message;
                logCallback?.Invoke($"[WSL] exception: {errMsg}");
                return (false, string.Empty, errMsg);
            }
        }

        /// <summary>
        /// 执行WSL命令（仅返回成功状态）
        /// </summary>
        /// <param name="command">要执行的命令</param>
        /// <param name="logCallback">日志回调</param>
        /// <returns>是否成功</returns>
        public async Task<bool> ExecuteCommandAsync(string command, Action<string>? logCallback = null)
        {
            // Output and error are discarded; failures show only through the callback.
            var (success, _, _) = await ExecuteWSLCommandAsync(command, logCallback);
            return success;
        }

        /// <summary>
        /// Builds one line for the failure log. Both parts are trimmed, stderr is dropped when it
        /// is a known hint, and then whichever part is non-empty is returned, or both as "stderr |
        /// stdout: stdout". Example: stdout "x" and stderr "y" give "y | stdout: x"; stdout "x"
        /// with a hint on stderr gives "x".
        /// </summary>
        private static string BuildFailureDetail(string stdout, string normalizedStderr)
        {
            var so = string.IsNullOrWhiteSpace(stdout) ? string.Empty : stdout.Trim();
            var se = string.IsNullOrWhiteSpace(normalizedStderr) ? string.Empty : normalizedStderr.Trim();
            if (IsIgnorableHint(se))
            {
                se = string.Empty;
            }

            if (string.IsNullOrEmpty(se))
            {
                return so;
            }

            if (string.IsNullOrEmpty(so))
            {
                return se;
            }

            return se + " | stdout: " + so;
        }

        /// <summary>
        /// Ordinal substring match on two fixed markers; text containing either one is treated as
        /// an informational hint, not an error.
        /// </summary>
        private static bool IsIgnorableHint(string text)
        {
            return text.Contains("可忽略", StringComparison.Ordinal)
                   || text.Contains("localhost 代理", StringComparison.Ordinal);
        }
    }
}
