/*
 * Checks whether the Ollama HTTP API answers and manages the host port mapping to it through the
 * container runtime. The base URI is resolved once at construction. Its port is the host side of
 * the mapping, and OllamaEndpoint.DefaultPort is the target side. IsApiReachableAsync is the
 * single probe that the wait loop and the diagnostics reuse, and the probes turn runtime and HTTP
 * failures into false or text instead of throwing.
 */
using System.Text;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Ollama;

/// <summary>
/// IOllamaNetworkManager 的实现：端口映射经 IWslContainerdRuntime，可达性直接探测宿主 API。
/// </summary>
public sealed class OllamaNetworkManager : IOllamaNetworkManager
{
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReadyPoll = TimeSpan.FromSeconds(1);

    private readonly IWslContainerdLogger _logger;
    private readonly IWslContainerdRuntime _runtime;
    private readonly Uri _baseUri;

    public OllamaNetworkManager(IWslContainerdLogger logger, IWslContainerdRuntime runtime)
    {
        _logger = logger;
        _runtime = runtime;
        // Resolved once here, so every later call uses the same address and port.
        _baseUri = OllamaEndpoint.Resolve();
    }

    public async Task<bool> IsApiReachableAsync()
    {
        try
        {
            using var cts = OllamaEndpoint.ShortTimeout();
            // Any non-success status counts as unreachable. A timeout from the short token also
            // ends up in the catch below.
            using var resp = await OllamaEndpoint.Http.GetAsync(new Uri(_baseUri, "api/version"), cts.Token).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Ollama API 不可达: {0}", ex.Message);
            return false;
        }
    }

    public async Task<bool> WaitForHostApiReadyAsync(Action<string>? logCallback = null)
    {
        logCallback?.Invoke($"🔍 等待 Ollama 接口 {_baseUri} 应答…");
        // The deadline is checked only after a failed probe, so at least one probe always runs.
        // With 60 s and a 1 s poll, that gives roughly 60 tries plus the time each probe takes.
        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (true)
        {
            if (await IsApiReachableAsync().ConfigureAwait(false))
            {
                logCallback?.Invoke("✅ Ollama 接口已就绪");
                return true;
            }
            // Checking before the delay avoids sleeping one more interval once time has run out.
            if (DateTime.UtcNow >= deadline) break;
            await Task.Delay(ReadyPoll).ConfigureAwait(false);
        }
        logCallback?.Invoke($"❌ Ollama 接口 {ReadyTimeout.TotalSeconds:0} 秒内未应答");
        return false;
    }

    public async Task<bool> CheckPortMappingAsync()
    {
        try
        {
            return await _runtime.CheckPortMappingAsync(_baseUri.Port).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("检查 Ollama 端口映射失败: {0}", ex.Message);
            return false;
        }
    }

    public async Task<bool> FixPortMappingAsync()
    {
        try
        {
            var wslIp = await _runtime.GetWslIpAddressAsync().ConfigureAwait(false);
            // Falls back to localhost when the runtime returns no address.
            var address = string.IsNullOrWhiteSpace(wslIp) ? "localhost" : wslIp.Trim();
            // The old mapping for the host port is removed first, so the mapping is recreated
            // against the address just obtained.
            await _runtime.RemovePortMappingAsync(_baseUri.Port).ConfigureAwait(false);
            var ok = await _runtime.CreatePortMappingAsync(_baseUri.Port, OllamaEndpoint.DefaultPort, address).ConfigureAwait(false);
            _logger.LogInformation("Ollama 端口映射 {0} -> {1}:{2} {3}", _baseUri.Port, address, OllamaEndpoint.DefaultPort, ok ? "已建立" : "失败");
            return ok;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("修复 Ollama 端口映射失败: {0}", ex.Message);
            return false;
        }
    }

    public async Task<string> GetConnectionDiagnosticsAsync()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Ollama 接口: {_baseUri}");
        sb.AppendLine($"端口映射: {(await CheckPortMappingAsync().ConfigureAwait(false) ? "正常" : "缺失")}");
        string wslIp;
        // A failure is written into the address line, so the report still has all of its lines.
        try { wslIp = await _runtime.GetWslIpAddressAsync().ConfigureAwait(false); }
        catch (Exception ex) { wslIp = "获取失败: " + ex.Message; }
        sb.AppendLine($"WSL 地址: {(string.IsNullOrWhiteSpace(wslIp) ? "未知" : wslIp.Trim())}");
        sb.Append($"API 可达: {(await IsApiReachableAsync().ConfigureAwait(false) ? "是" : "否")}");
        return sb.ToString();
    }
}
