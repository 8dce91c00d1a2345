/*
 * Starts and health-checks containerd inside the WSL distribution by sending shell commands
 * through the WSL command executor, with binary, script and ctr paths taken from the options.
 * Starting is idempotent: it checks that the binary exists and returns early when IsHealthyAsync
 * already passes. Otherwise it runs the start script, and on failure runs a fix script followed by
 * one more start attempt. Healthy means a containerd process is found and ctr version prints
 * output containing "Version". Both methods report through the callback and return false on
 * exceptions.
 */
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net;

/// <summary>
/// WSL containerd 服务管理（原生 containerd + nerdctl 主路径）
/// </summary>
internal sealed class ContainerdServiceManager
{
    private readonly WSLCommandExecutor _wslCommandExecutor;
    private readonly WslContainerdOptions _options;

    /// <summary>
    /// Both dependencies are required; null throws at construction instead of failing on first use.
    /// </summary>
    public ContainerdServiceManager(WSLCommandExecutor wslCommandExecutor, WslContainerdOptions options)
    {
        _wslCommandExecutor = wslCommandExecutor ?? throw new ArgumentNullException(nameof(wslCommandExecutor));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// 启动 containerd 服务
    /// </summary>
    /// <param name="logCallback">日志回调</param>
    /// <returns>是否成功</returns>
    public async Task<bool> StartContainerdServiceAsync(Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke("Starting containerd service...");

            // 先检查 containerd 是否已存在
            var (containerdExists, _, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync(
                $"test -f '{_options.ContainerdPath}'", logCallback);

            // test -f succeeds only for an existing regular file, so a missing binary ends the
            // start before any script runs.
            if (!containerdExists)
            {
                logCallback?.Invoke($"containerd binary not found: {_options.ContainerdPath}");
                return false;
            }

            logCallback?.Invoke("containerd binary is ready.");

            // 幂等：已健康就不再去重启（避免冲掉已运行的服务）
            if (await IsHealthyAsync(logCallback))
            {
                logCallback?.Invoke("containerd already healthy; skipping restart to preserve images.");
                return true;
            }

            // 检查是否有 containerd 进程在运行（可能是旧的/卡住的）
            var (processRunning, processOutput, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync(
                "pgrep -f containerd", logCallback);

            // This check only changes the log message; the start script runs whether or not a
            // stale process exists.
            if (processRunning && !string.IsNullOrEmpty(processOutput))
            {
                logCallback?.Invoke("containerd process exists but unhealthy; running start script.");
            }

            // 启动 containerd；WSL_CONTAINERD_TOOLS_DIR=内置 tools 目录
            string startScript = _options.StartScriptPath;
            string toolsDir = _options.ResolveToolsDirectoryWsl();
            // sed removes a trailing carriage return from each line before piping to sh, so a
            // script saved with Windows line endings still runs. The tools directory is exported
            // so the script can locate the bundled tools.
            string startCmd = $"export WSL_CONTAINERD_TOOLS_DIR='{toolsDir}' && sed 's/\\r$//' '{startScript}' | sh";
            var (success, output, error) = await _wslCommandExecutor.ExecuteWSLCommandAsync(startCmd, logCallback);

            if (success)
            {
                logCallback?.Invoke("containerd started successfully.");
                // The fixed three-second pause gives the daemon time to come up; readiness is not
                // re-checked before returning true.
                await Task.Delay(3000); // 等待服务启动
                return true;
            }

            // 如果启动失败，尝试修复脚本
            logCallback?.Invoke("containerd start failed; trying fix script...");
            string fixScript = _options.FixScriptPath;

            // The fix script gets the same line-ending cleanup and tools directory. Its output is
            // ignored, and only its success allows the single retry of the start command.
            var (fixSuccess, _, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync(
                $"export WSL_CONTAINERD_TOOLS_DIR='{toolsDir}' && sed 's/\\r$//' '{fixScript}' | sh", logCallback);

            if (fixSuccess)
            {
                (success, _, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync(startCmd, logCallback);
                if (success)
                {
                    logCallback?.Invoke("containerd restarted successfully after fix.");
                    await Task.Delay(3000);
                    return true;
                }
            }

            logCallback?.Invoke("containerd service start failed.");
            return false;
        }
        catch (Exception ex)
        {
            logCallback?.Invoke($"containerd start exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 检查 containerd 服务是否正常运行
    /// </summary>
    /// <param name="logCallback">日志回调</param>
    /// <returns>是否正常运行</returns>
    public async Task<bool> IsHealthyAsync(Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke("Checking containerd health...");

            // 检查 containerd 进程是否运行
            var (processRunning, processOutput, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync(
                "ps aux | grep containerd | grep -v grep", logCallback);

            // ps filtered through grep is tried first; pgrep is the fallback when that finds
            // nothing, and both failing means no process.
            if (!processRunning || string.IsNullOrEmpty(processOutput))
            {
                // 尝试使用 pgrep
                var (pgrepSuccess, pgrepOutput, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync(
                    "pgrep -f containerd", logCallback);

                if (!pgrepSuccess || string.IsNullOrEmpty(pgrepOutput))
                {
                    logCallback?.Invoke("containerd process is not running.");
                    return false;
                }

                logCallback?.Invoke($"Found containerd process: {pgrepOutput}");
            }
            else
            {
                logCallback?.Invoke($"Found containerd process: {processOutput}");
            }

            // 检查 ctr 命令是否可用
            var (ctrSuccess, ctrOutput, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync(
                $"'{_options.CtrPath}' version", logCallback);

            // A running process is not enough: ctr must answer and its output must contain
            // "Version". Only the first output line is logged.
            if (ctrSuccess && !string.IsNullOrEmpty(ctrOutput) && ctrOutput.Contains("Version"))
            {
                logCallback?.Invoke("containerd health check passed.");
                logCallback?.Invoke($"containerd version: {ctrOutput.Split('\n')[0]}");
                return true;
            }

            logCallback?.Invoke("containerd health check failed: ctr unavailable.");
            return false;
        }
        catch (Exception ex)
        {
            logCallback?.Invoke($"Health check exception: {ex.Message}");
            return false;
        }
    }
}
