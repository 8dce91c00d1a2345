/*
 * Runs a ctr command inside the configured WSL distribution as root and packs the exit code,
 * stdout, stderr and elapsed time into a CtrResult. ExecuteAsync builds a wsl.exe command line
 * that passes the ctr path and the caller's arguments to sh -c. It starts reading both output
 * streams, then races process exit against a timeout, which is five minutes unless one is given.
 * Progress text goes to an optional callback, and success or failure goes to the injected logger.
 * SummarizeError only turns stderr into a short label for the callback and does not change the
 * result. Timeouts and exceptions both come back as Success false with ExitCode -1 instead of
 * being thrown.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net
{
    internal sealed class CtrExecutor
    {
        private readonly IWslContainerdLogger _logger;
        private readonly WslContainerdOptions _options;

        public CtrExecutor(IWslContainerdLogger logger, WslContainerdOptions options)
        {
            _logger = logger;
            _options = options;
        }

        /// <summary>
        /// Overload without a progress callback; the five-minute default still applies when timeout
        /// is null.
        /// </summary>
        public async Task<CtrResult> ExecuteAsync(string arguments, TimeSpan? timeout = null)
        {
            return await ExecuteAsync(arguments, null, timeout);
        }

        /// <summary>
        /// Runs <c>ctr</c> via WSL. The command is wrapped in <c>sh -c</c> so that redirects and pipes work,
        /// but <b>must not</b> use the same outer double quotes as <see cref="WSLCommandExecutor"/> (e.g. <c>ctr images ls -q | grep -q "^x$"</c>):
        /// new shell would see <c>^x$</c> and fail matching the image name. Prefer single-quoted arguments, e.g.
        /// <c>list -q --filters 'name==docker.io/library/postgres:16.3'</c>.
        /// </summary>
        public async Task<CtrResult> ExecuteAsync(string arguments, Action<string>? progressCallback, TimeSpan? timeout = null)
        {
            var result = new CtrResult();
            var stopwatch = Stopwatch.StartNew();
            var actualTimeout = timeout ?? TimeSpan.FromMinutes(5);

            try
            {
                _logger.LogInformation("执行 ctr 命令: {Arguments}", arguments);
                progressCallback?.Invoke($"🔧 执行命令: ctr {arguments}");

                // The ctr path is single-quoted inside the sh -c string so a path with spaces
                // stays one word, while arguments are pasted in unquoted, so sh splits them and
                // expands anything left unquoted.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "wsl.exe",
                    Arguments = $"--distribution {_options.WslDistributionName} --user root --exec sh -c \"'{_options.CtrPath}' {arguments}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = WslProcessOutput.HostMessageEncoding  // match WSLCommandExecutor (stderr only)
                };

                using var process = new Process { StartInfo = startInfo };
                progressCallback?.Invoke("🚀 启动进程...");
                // Start throws if wsl.exe cannot be launched; the outer catch turns that into
                // ExitCode -1.
                process.Start();
                progressCallback?.Invoke($"✅ 进程已启动，PID: {process.Id}");

                // 设置超时
                var outputTask = process.StandardOutput.ReadToEndAsync();
                // Both streams are drained from the start, so a chatty ctr cannot stall on a full
                // pipe while this method waits for exit.
                var errorTask = process.StandardError.ReadToEndAsync();
                var processTask = process.WaitForExitAsync();
                // Example: with a 30 s timeout, a ctr call still running at 30 s loses the race,
                // the Delay task wins WhenAny, and the branch below kills the process.
                var timeoutTask = Task.Delay(actualTimeout);

                var completedTask = await Task.WhenAny(processTask, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    progressCallback?.Invoke($"⏰ 命令执行超时 ({actualTimeout.TotalSeconds}秒)，强制终止进程");
                    try
                    {
                        // HasExited covers the process finishing between the race and the kill; a
                        // kill error is only reported through the callback.
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception killEx)
                    {
                        progressCallback?.Invoke($"⚠️ 终止进程时出错: {killEx.Message}");
                    }

                    // On timeout Output stays empty and any streamed text is discarded; the return
                    // still passes through finally, so ExecutionTime is set.
                    result.Success = false;
                    result.Error = $"命令执行超时 ({actualTimeout.TotalSeconds}秒)";
                    result.ExitCode = -1;
                    return result;
                }

                // Awaited after exit, so these finish once the pipes close.
                var output = await outputTask;
                var error = await errorTask;

                // Success depends only on exit code 0; stderr text on a zero exit, such as
                // warnings, does not make the result fail.
                result.Success = process.ExitCode == 0;
                result.Output = output;
                result.Error = error;
                result.ExitCode = process.ExitCode;

                progressCallback?.Invoke($"📋 进程退出码: {process.ExitCode}");
                progressCallback?.Invoke($"📋 标准输出长度: {output?.Length ?? 0}");
                progressCallback?.Invoke($"📋 错误输出长度: {error?.Length ?? 0}");

                // The summary goes only to the callback; result.Error keeps the full stderr.
                if (!string.IsNullOrEmpty(error))
                {
                    // 提取错误摘要，避免日志过长
                    var errorSummary = SummarizeError(error);
                    progressCallback?.Invoke($"📋 错误总结: {errorSummary}");
                }

                if (result.Success)
                {
                    _logger.LogInformation("ctr 命令执行成功: {Arguments}", arguments);
                    progressCallback?.Invoke("✅ ctr 命令执行成功");
                }
                else
                {
                    _logger.LogError("ctr 命令执行失败: {Arguments}, ExitCode: {ExitCode}", arguments, process.ExitCode);
                    progressCallback?.Invoke($"❌ ctr 命令执行失败，退出码: {process.ExitCode}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from starting or reading the process land here; only the message is
                // logged, not the stack.
                _logger.LogError("执行 ctr 命令时发生异常: {Arguments}, Error: {Error}", arguments, ex.Message);
                progressCallback?.Invoke($"❌ 执行命令异常: {ex.Message}");
                result.Success = false;
                result.Error = ex.Message;
                result.ExitCode = -1;
            }
            finally
            {
                stopwatch.Stop();
                result.ExecutionTime = stopwatch.Elapsed;
                progressCallback?.Invoke($"⏱️ 命令执行时间: {result.ExecutionTime.TotalSeconds:F2}秒");
            }

            return result;
        }

        /// <summary>
        /// Maps stderr to a fixed label with case-sensitive substring checks run in order, and the
        /// first match wins. For example, text containing both "not found" and "timeout" gets the
        /// file-or-command label because that check comes first. Unmatched text gets the generic
        /// failure label.
        /// </summary>
        private string SummarizeError(string error)
        {
            if (string.IsNullOrEmpty(error)) return "无错误信息";

            // 常见错误模式总结
            if (error.Contains("No help topic for 'ctr'"))
                return "ctr 命令参数错误或命令不存在";
            if (error.Contains("No such file") || error.Contains("not found"))
                return "文件或命令不存在";
            if (error.Contains("permission denied"))
                return "权限不足";
            if (error.Contains("connection refused"))
                return "连接被拒绝";
            if (error.Contains("timeout"))
                return "操作超时";
            if (error.Contains("already exists"))
                return "资源已存在";
            if (error.Contains("invalid argument"))
                return "参数无效";
            if (error.Contains("wsl:"))
                return "WSL 环境错误";

            // 如果没有匹配的模式，返回通用错误
            return "命令执行失败";
        }
    }

    /// <summary>
    /// Mutable result holder; Output and Error start as empty strings, not null, so callers can
    /// read them without null checks.
    /// </summary>
    internal sealed class CtrResult
    {
        public bool Success { get; set; }
        public string Output { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public int ExitCode { get; set; }
        public TimeSpan ExecutionTime { get; set; }
    }
}
