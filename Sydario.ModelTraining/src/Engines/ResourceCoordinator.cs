using System.Diagnostics;
using System.Globalization;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// 训练资源协调：通过 nvidia-smi 探测 GPU 总显存并缓存，探测结果同时登记到 CapabilityRegistry。
/// </summary>
public sealed class ResourceCoordinator
{
    /// <summary>
    /// 最近一次成功探测到的总显存（GB）；未探测到时为 null
    /// </summary>
    public double? CachedVramGb { get; private set; }

    /// <summary>
    /// 查询第一块 GPU 的总显存；nvidia-smi 缺失、失败或无输出时返回 false
    /// </summary>
    public async Task<bool> TryDetectGpuVramGbAsync()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=memory.total --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process == null) return false;

            var output = await process.StandardOutput.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await process.WaitForExitAsync(timeout.Token);
            if (process.ExitCode != 0) return false;

            // 输出单位为 MiB，例如 "8192" → 8.0 GB
            var firstLine = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (firstLine == null ||
                !double.TryParse(firstLine.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var totalMiB))
            {
                return false;
            }

            CachedVramGb = totalMiB / 1024.0;
            CapabilityRegistry.RecordVramGb(CachedVramGb.Value);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
