/*
 * Runs nvidia-smi once per call and reads memory used (MiB) and utilization (%) from the first
 * line of its header-free CSV output. It returns false when the process cannot start, exits
 * non-zero, prints nothing useful, or anything throws.
 */
using System.Diagnostics;
using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 基于 nvidia-smi 的 GPU 监控实现
/// </summary>
public class NvidiaSmiGpuResourceMonitor : IGpuResourceMonitor
{
    public bool TryGetGpuUsage(out int memoryUsedMb, out int utilizationPercent)
    {
        memoryUsedMb = 0;
        utilizationPercent = 0;

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=memory.used,utilization.gpu --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (process == null) return false;

            // Output is read to the end before the 3-second wait. If the process is still running
            // after that wait, reading ExitCode throws, and the catch returns false.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(3000);

            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                return false;
            }

            var firstLine = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (firstLine == null) return false;

            var parts = firstLine.Split(',');
            if (parts.Length < 2) return false;

            // A field that fails to parse leaves its out value at 0 while the method still returns
            // true. For example, a non-numeric memory field with "15" for utilization gives 0 and
            // 15.
            if (int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var mem))
            {
                memoryUsedMb = mem;
            }

            if (int.TryParse(parts[1].Trim().Replace("%", ""), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var util))
            {
                utilizationPercent = util;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
