/*
 * Runs nerdctl inside the configured WSL distribution as root and reports the outcome as a
 * NerdctlResult instead of throwing. Unlike the ctr path, it uses wsl --exec on the nerdctl binary
 * directly, so no Linux shell parses the arguments. Stdout and stderr are read while the process
 * runs. An optional timeout cancels the wait, kills the process tree and becomes a failed result.
 * On exit, CombineFailureMessage merges stdout with the normalised stderr. On failure,
 * GetFriendlyErrorMessage maps the error to a short hint for the callback and the log.
 * IsAvailableAsync and GetVersionAsync both run "version" through ExecuteAsync.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Net.Internal;

namespace WslContainerd.Net
{
    internal sealed class NerdctlExecutor : INerdctlExecutor
    {
        private readonly IWslContainerdLogger _logger;
        private readonly WslContainerdOptions _options;

        public NerdctlExecutor(IWslContainerdLogger logger, WslContainerdOptions options)
        {
            _logger = logger;
            _options = options;
        }

        /// <summary>
        /// Overload without a callback; when timeout is null the wait has no limit.
        /// </summary>
        public async Task<NerdctlResult> ExecuteAsync(string arguments, TimeSpan? timeout = null)
        {
            return await ExecuteAsync(arguments, null, timeout);
        }

        public async Task<NerdctlResult> ExecuteAsync(string arguments, Action<string>? progressCallback, TimeSpan? timeout = null)
        {
            var result = new NerdctlResult();
            var stopwatch = Stopwatch.StartNew();

            try
            {
                progressCallback?.Invoke($"🔧 执行 nerdctl 命令: {arguments}");

                // The nerdctl path is double-quoted and the arguments follow as separate words;
                // with --exec no shell runs, so pipes, redirects or globs in arguments reach
                // nerdctl literally.
                var processInfo = new ProcessStartInfo
                {
                    FileName = "wsl",
                    Arguments = $"--distribution {_options.WslDistributionName} --user root --exec \"{_options.NerdctlPath}\" {arguments}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = WslProcessOutput.HostMessageEncoding,
                    // 设置环境变量避免locale问题
                    EnvironmentVariables =
                    {
                        ["LANG"] = "en_US.UTF-8",
                        ["LC_ALL"] = "en_US.UTF-8"
                    }
                };

                using var process = new Process { StartInfo = processInfo };
                process.Start();

                // Both streams are drained before waiting, so a full pipe cannot stall the process
                // while WaitForExitAsync blocks.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();

                // Without a timeout this source is never cancelled, so the wait lasts until
                // nerdctl exits.
                using var cts = timeout.HasValue ? new CancellationTokenSource(timeout.Value) : new CancellationTokenSource();
                try
                {
                    await process.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Kill(true) ends the whole process tree; InvalidOperationException means the
                    // process already exited and is ignored.
                    try { process.Kill(true); } catch (InvalidOperationException) { }
                    // The outer catch below catches this, so callers see Success false, ExitCode
                    // -1 and this message, with the TimeSpan in its default format, e.g. 00:00:30.
                    throw new TimeoutException($"nerdctl 命令执行超时 ({timeout}): {arguments}");
                }

                var output = await outputTask;
                // The merge runs for every exit code, so on success Error can hold the trimmed
                // stdout when stderr is empty.
                var error = CombineFailureMessage(output, WslProcessOutput.NormalizeWslMessage(await errorTask));

                // The exit code alone decides success; non-empty Error does not.
                result.Success = process.ExitCode == 0;
                result.Output = output;
                result.Error = error;
                result.ExitCode = process.ExitCode;

                if (result.Success)
                {
                    progressCallback?.Invoke("✅ nerdctl 命令执行成功");
                }
                else
                {
                    // The friendly text only feeds the callback and the log; result.Error keeps
                    // the merged raw message.
                    var friendlyError = GetFriendlyErrorMessage(error, result.ExitCode, arguments);
                    progressCallback?.Invoke($"❌ nerdctl 命令执行失败: {friendlyError}");
                    _logger.LogError("nerdctl 命令执行失败: {Error}, 退出码: {ExitCode}, 参数: {Args}",
                        friendlyError, result.ExitCode, arguments);
                }
            }
            catch (Exception ex)
            {
                // Exceptions here include the timeout above and failures to start wsl; they are
                // logged together with the exception object.
                _logger.LogError(ex, "执行 nerdctl 命令时发生异常: {Arguments}", arguments);
                result.Success = false;
                result.Error = ex.Message;
                result.ExitCode = -1;
            }
            finally
            {
                // Runs on every path, so ExecutionTime also covers timeouts and exceptions.
                stopwatch.Stop();
                result.ExecutionTime = stopwatch.Elapsed;
            }

            return result;
        }

        /// <summary>
        /// 合并标准输出与错误输出；stderr 曾会覆盖有意义的 stdout（如 nerdctl stop 超时时 192.168.* 不可达），导致 Docker 回退被跳过。
        /// </summary>
        private static string CombineFailureMessage(string? output, string? error)
        {
            // Both sides are trimmed first and null counts as empty; if one side is empty the
            // other is returned as is.
            var o = output?.Trim() ?? string.Empty;
            var e = error?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(o))
            {
                return e;
            }
            if (string.IsNullOrEmpty(e))
            {
                return o;
            }

            // Stderr containing the marker 可忽略 ("ignorable") is treated as a hint and dropped in
            // favour of stdout.
            if (e.Contains("可忽略", StringComparison.Ordinal))
            {
                return o;
            }

            // Avoids repeating text: stdout "error: x\nmore" with stderr "error: x" returns stdout
            // alone.
            if (o.Contains(e, StringComparison.Ordinal))
            {
                return o;
            }

            // Example: stdout "a" and stderr "b" give "a | b"; stdout comes first here, while
            // WSLCommandExecutor puts stderr first.
            return o + " | " + e;
        }

        /// <summary>
        /// Availability means "nerdctl version" exits with 0; ExecuteAsync already reports failures
        /// as Success false, and the catch is a fallback.
        /// </summary>
        public async Task<bool> IsAvailableAsync()
        {
            try
            {
                var result = await ExecuteAsync("version");
                return result.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the text between the first and second colon of the first output line containing
        /// "Version:", trimmed. For example, "  Version: v1.7.0" gives "v1.7.0". "Unknown" means
        /// the command failed or no such line exists; "Error" means an exception was caught.
        /// </summary>
        public async Task<string> GetVersionAsync()
        {
            try
            {
                var result = await ExecuteAsync("version");
                if (result.Success)
                {
                    var lines = result.Output.Split('\n');
                    foreach (var line in lines)
                    {
                        if (line.Contains("Version:"))
                        {
                            return line.Split(':')[1].Trim();
                        }
                    }
                }
                return "Unknown";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取 nerdctl 版本时发生异常");
                return "Error";
            }
        }

        private string GetFriendlyErrorMessage(string error, int exitCode, string arguments)
        {
            // With no error text, only the exit code is reported.
            if (string.IsNullOrEmpty(error))
            {
                return $"退出码: {exitCode}";
            }

            // Lower-cased with the invariant culture, so the checks below ignore case; they run in
            // order and the first match wins, so text with both "timeout" and "container ...
            // already exists" gets the timeout hint.
            var errorLower = error.ToLowerInvariant();

            // PostgreSQL 初始化参数错误
            if (errorLower.Contains("unknown flag") && errorLower.Contains("lc-collate"))
            {
                return "PostgreSQL初始化参数错误，已修复配置";
            }

            // 数据库初始化失败
            if (errorLower.Contains("initdb") && errorLower.Contains("failed"))
            {
                return "PostgreSQL数据库初始化失败";
            }

            // 权限错误
            if (errorLower.Contains("permission denied"))
            {
                return "权限不足，请检查文件权限";
            }

            // 端口占用
            if (errorLower.Contains("port") && errorLower.Contains("already in use"))
            {
                return "端口被占用，请检查端口冲突";
            }

            // 文件不存在
            if (errorLower.Contains("no such file or directory"))
            {
                return "文件或目录不存在";
            }

            // 网络连接问题
            if (errorLower.Contains("connection refused"))
            {
                return "连接被拒绝，服务可能未启动";
            }

            // 超时错误
            if (errorLower.Contains("timeout"))
            {
                return "操作超时";
            }

            // 内存不足
            if (errorLower.Contains("out of memory"))
            {
                return "内存不足";
            }

            // 磁盘空间不足
            if (errorLower.Contains("disk space"))
            {
                return "磁盘空间不足";
            }

            // 容器已存在
            if (errorLower.Contains("container") && errorLower.Contains("already exists"))
            {
                return "容器已存在，将尝试清理后重新创建";
            }

            // 镜像不存在
            if (errorLower.Contains("image") && errorLower.Contains("not found"))
            {
                return "镜像不存在，请检查镜像名称";
            }

            // 网络不存在
            if (errorLower.Contains("network") && errorLower.Contains("not found"))
            {
                return "网络不存在，请检查网络配置";
            }

            // 根据退出码提供更具体的错误信息
            if (exitCode == 125)
            {
                // Exit codes 125, 126 and 127 are checked only when none of the text patterns
                // above matched.
                return "容器创建失败，可能是参数错误";
            }
            else if (exitCode == 126)
            {
                return "容器启动失败，可能是镜像问题";
            }
            else if (exitCode == 127)
            {
                return "命令未找到，请检查nerdctl安装";
            }

            // 返回简化的错误信息
            return $"操作失败 (退出码: {exitCode})";
        }
    }
}
