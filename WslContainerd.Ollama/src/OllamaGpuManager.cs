using System.Diagnostics;
using WslContainerd.Logging.Abstractions;

namespace WslContainerd.Ollama;

/// <summary>
/// 以 nvidia-smi 查询宿主 NVIDIA GPU；找不到程序或无设备时视为不支持。
/// </summary>
public sealed class OllamaGpuManager : IOllamaGpuManager
{
    private const string NoGpu = "未检测到 NVIDIA GPU";
    private readonly IWslContainerdLogger _logger;

    public OllamaGpuManager(IWslContainerdLogger logger)
    {
        _logger = logger;
    }

    public async Task<bool> CheckGpuSupportAsync() =>
        (await QueryAsync().ConfigureAwait(false)).Count > 0;

    public async Task<string> GetGpuInfoAsync()
    {
        var gpus = await QueryAsync().ConfigureAwait(false);
        return gpus.Count == 0 ? NoGpu : string.Join(Environment.NewLine, gpus);
    }

    /// <summary>每块 GPU 一行 "名称, 显存总量, 驱动版本"。</summary>
    private async Task<List<string>> QueryAsync()
    {
        try
        {
            var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=name,memory.total,driver_version --format=csv,noheader")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc is null) return new List<string>();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var stdout = proc.StandardOutput.ReadToEndAsync(cts.Token);
            _ = proc.StandardError.ReadToEndAsync(cts.Token);
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            if (proc.ExitCode != 0) return new List<string>();
            return (await stdout.ConfigureAwait(false))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogDebug("nvidia-smi 不可用: {0}", ex.Message);
            return new List<string>();
        }
    }
}
