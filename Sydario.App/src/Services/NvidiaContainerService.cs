/*
 * Probes the host GPU by running nvidia-smi as a hidden child process with redirected output, then
 * reading its exit code and text. The install check, based on the exit code of --version, is the
 * gate: the version, status and install methods call it first. The status method then runs a GPU
 * query to tell whether a device answers. Nothing is ever installed. Failing to start the tool,
 * for example when it is not on the path, ends in false or a message string.
 */
using System.Diagnostics;

namespace Sydario.App.Services;

/// <summary>
/// NVIDIA 容器服务智能体实现
/// 负责检查宿主机的NVIDIA驱动和GPU状态
/// </summary>
public class NvidiaContainerService : INvidiaContainerService
{
    /// <summary>
    /// 检查NVIDIA容器工具包是否已安装
    /// </summary>
    public async Task<bool> IsNvidiaContainerToolkitInstalledAsync()
    {
        try
        {
            // 检查 nvidia-smi 命令
            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Process.Start throws when the executable can't be found, and the catch turns that
            // into false. Only exit code 0 counts as installed.
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                await process.WaitForExitAsync();
                return process.ExitCode == 0;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 检查NVIDIA容器工具包版本
    /// </summary>
    public async Task<string> GetNvidiaContainerToolkitVersionAsync()
    {
        try
        {
            if (!await IsNvidiaContainerToolkitInstalledAsync())
            {
                return "NVIDIA 驱动未安装";
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process != null)
            {
                // Stdout is read to the end before waiting for exit, so a full output pipe can't
                // block the child process.
                var output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();

                if (process.ExitCode == 0)
                {
                    // 解析版本信息
                    var lines = output.Split('\n');
                    foreach (var line in lines)
                    {
                        if (line.Contains("Driver Version:"))
                        {
                            // Takes the text between the first and second colon of the first
                            // "Driver Version:" line, trimmed. If no such line exists, the generic
                            // installed text is returned.
                            var versionPart = line.Split(':')[1].Trim();
                            return $"NVIDIA 驱动 {versionPart}";
                        }
                    }
                    return "NVIDIA 驱动已安装";
                }
                else
                {
                    // Stderr is read only after a non-zero exit, and its trimmed text becomes the
                    // returned message.
                    var error = await process.StandardError.ReadToEndAsync();
                    return $"错误: {error.Trim()}";
                }
            }
            return "无法获取版本信息";
        }
        catch (Exception ex)
        {
            return $"异常: {ex.Message}";
        }
    }

    /// <summary>
    /// 检查NVIDIA容器工具包是否正在运行
    /// </summary>
    public async Task<bool> IsNvidiaContainerToolkitRunningAsync()
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=name,memory.total --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process != null)
            {
                var output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                
                // A device counts as available only on exit code 0 with non-blank CSV output,
                // meaning at least one GPU name and memory row was printed.
                if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 获取NVIDIA容器工具包状态信息
    /// </summary>
    public async Task<string> GetNvidiaContainerToolkitStatusAsync()
    {
        try
        {
            if (!await IsNvidiaContainerToolkitInstalledAsync())
            {
                return "NVIDIA 驱动未安装";
            }

            // Together with the install check above, a status call starts two nvidia-smi
            // processes.
            var isRunning = await IsNvidiaContainerToolkitRunningAsync();
            if (isRunning)
            {
                return "NVIDIA GPU 可用";
            }

            return "NVIDIA 驱动已安装但 GPU 不可用";
        }
        catch (Exception ex)
        {
            return $"状态检查异常: {ex.Message}";
        }
    }

    /// <summary>
    /// 安装NVIDIA容器工具包
    /// </summary>
    public async Task<bool> InstallNvidiaContainerToolkitAsync(Action<string, int>? progressCallback = null)
    {
        try
        {
            // Progress is a message plus a percentage. If the driver is found, progress jumps from
            // 10 to 100 and the method returns true. Otherwise it reports 50, then 100 with
            // manual-install guidance, and returns false.
            progressCallback?.Invoke("正在检查 NVIDIA 驱动...", 10);

            // 检查 NVIDIA 驱动是否已安装
            if (await IsNvidiaContainerToolkitInstalledAsync())
            {
                progressCallback?.Invoke("NVIDIA 驱动已安装", 100);
                return true;
            }

            progressCallback?.Invoke("NVIDIA 驱动未安装，需要手动安装", 50);
            progressCallback?.Invoke("请访问 NVIDIA 官网下载并安装显卡驱动", 100);
            
            return false;
        }
        catch (Exception ex)
        {
            progressCallback?.Invoke($"安装失败: {ex.Message}", 100);
            return false;
        }
    }
}
