/*
 * Probes the GPU by running nvidia-smi as a hidden child process with a CSV query, then turns its
 * standard output into a bool or a display string. Each query other than the availability probe
 * first awaits IsGpuAvailableAsync, and starts its own process only when that probe succeeds. The
 * query methods use the first non-blank output line that has enough comma-separated fields. The
 * string methods report problems as fixed Chinese text or the exception message instead of
 * throwing, and the bool methods return false on any exception.
 */
using System.Diagnostics;

namespace Sydario.App.Services
{
    /// <summary>
    /// GPU 服务实现
    /// </summary>
    public class GpuService : IGpuService
    {
        /// <summary>
        /// Asks only for GPU names. The result is true only when the process starts, exits with
        /// code 0 and prints non-blank output. Any exception, such as the executable not being
        /// found, becomes false.
        /// </summary>
        public async Task<bool> IsGpuAvailableAsync()
        {
            try
            {
                // 尝试使用 nvidia-smi 命令检测 GPU
                var startInfo = new ProcessStartInfo
                {
                    FileName = "nvidia-smi",
                    Arguments = "--query-gpu=name --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        // Standard output is read to the end before waiting for exit, so the child
                        // is not left blocked on a full output pipe. The exit code is read only
                        // after WaitForExitAsync completes.
                        var output = await process.StandardOutput.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        
                        if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                        {
                            return true;
                        }
                    }
                    // Reached when Process.Start returned null, or when the query exited non-zero
                    // or printed only whitespace.
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns display text in every case. An unavailable GPU, unparsable output and an
        /// exception each produce a different fixed message, so callers get a string instead of an
        /// exception.
        /// </summary>
        public async Task<string> GetGpuInfoAsync()
        {
            try
            {
                if (!await IsGpuAvailableAsync())
                {
                    return "GPU 不可用";
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = "nvidia-smi",
                    Arguments = "--query-gpu=name,memory.total,driver_version --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        var output = await process.StandardOutput.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        
                        if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                        {
                            // Each GPU prints one CSV line. Only the first non-blank line with at
                            // least three fields is used, so on a multi-GPU machine this describes
                            // the first GPU listed. Splitting on '\n' can leave a trailing '\r',
                            // which the Trim calls remove.
                            foreach (var line in output.Split('\n'))
                            {
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    var parts = line.Split(',');
                                    if (parts.Length >= 3)
                                    {
                                        var name = parts[0].Trim();
                                        var memory = parts[1].Trim();
                                        var driver = parts[2].Trim();
                                        // The nounits option gives bare numbers, so the unit is
                                        // appended here: the line "X, 8192, D" becomes "X (8192 MB
                                        // VRAM, 驱动: D)".
                                        return $"{name} ({memory} MB VRAM, 驱动: {driver})";
                                    }
                                }
                            }
                        }
                    }
                    // Also returned when no output line has three fields.
                    return "无法获取 GPU 信息";
                }
            }
            catch (Exception ex)
            {
                return $"获取 GPU 信息异常: {ex.Message}";
            }
        }

        /// <summary>
        /// Same flow as GetGpuInfoAsync, but the query columns are total, used and free memory, in
        /// that order.
        /// </summary>
        public async Task<string> GetGpuMemoryInfoAsync()
        {
            try
            {
                if (!await IsGpuAvailableAsync())
                {
                    return "GPU 不可用";
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = "nvidia-smi",
                    Arguments = "--query-gpu=memory.total,memory.used,memory.free --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        var output = await process.StandardOutput.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        
                        if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                        {
                            foreach (var line in output.Split('\n'))
                            {
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    var parts = line.Split(',');
                                    if (parts.Length >= 3)
                                    {
                                        var total = parts[0].Trim();
                                        var used = parts[1].Trim();
                                        var free = parts[2].Trim();
                                        // Example: the line "8192, 1024, 7168" gives total 8192,
                                        // used 1024 and free 7168, each labelled MB.
                                        return $"总内存: {total} MB, 已用: {used} MB, 可用: {free} MB";
                                    }
                                }
                            }
                        }
                    }
                    return "无法获取 GPU 内存信息";
                }
            }
            catch (Exception ex)
            {
                return $"获取 GPU 内存信息异常: {ex.Message}";
            }
        }

        public async Task<string> GetGpuDriverVersionAsync()
        {
            try
            {
                if (!await IsGpuAvailableAsync())
                {
                    return "GPU 不可用";
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = "nvidia-smi",
                    Arguments = "--query-gpu=driver_version --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        var output = await process.StandardOutput.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        
                        if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                        {
                            foreach (var line in output.Split('\n'))
                            {
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    // Only one column is queried, so the whole trimmed first
                                    // non-blank line is returned as the version. Lines for further
                                    // GPUs are ignored.
                                    return line.Trim();
                                }
                            }
                        }
                    }
                    return "无法获取驱动版本";
                }
            }
            catch (Exception ex)
            {
                return $"获取驱动版本异常: {ex.Message}";
            }
        }

        /// <summary>
        /// Never throws. Returns false when the GPU is unavailable, the query fails, or no output
        /// line parses.
        /// </summary>
        public async Task<bool> IsGpuHealthyAsync()
        {
            try
            {
                if (!await IsGpuAvailableAsync())
                {
                    return false;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = "nvidia-smi",
                    Arguments = "--query-gpu=utilization.gpu,temperature.gpu --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        var output = await process.StandardOutput.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        
                        if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                        {
                            foreach (var line in output.Split('\n'))
                            {
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    var parts = line.Split(',');
                                    // A line counts only if its first two fields both parse as
                                    // integers; otherwise that line is skipped and the next is
                                    // tried. The first line that parses decides the result: "35,
                                    // 72" gives true, while "35, 95" gives false because the
                                    // temperature is above 90.
                                    if (parts.Length >= 2 && 
                                        int.TryParse(parts[0].Trim(), out int utilization) &&
                                        int.TryParse(parts[1].Trim(), out int temperature))
                                    {
                                        // 健康检查：利用率在 0-100% 之间，温度在 0-90°C 之间
                                        return utilization >= 0 && utilization <= 100 && 
                                               temperature >= 0 && temperature <= 90;
                                    }
                                }
                            }
                        }
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
