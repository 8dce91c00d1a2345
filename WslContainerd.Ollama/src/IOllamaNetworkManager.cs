namespace WslContainerd.Ollama;

/// <summary>宿主到 Ollama 容器的网络：端口映射与 API 可达性。</summary>
public interface IOllamaNetworkManager
{
    /// <summary>宿主 API（/api/version）是否应答。</summary>
    Task<bool> IsApiReachableAsync();

    /// <summary>轮询宿主 API 直到应答或超时（约 60 秒）。</summary>
    Task<bool> WaitForHostApiReadyAsync(Action<string>? logCallback = null);

    Task<bool> CheckPortMappingAsync();

    Task<bool> FixPortMappingAsync();

    Task<string> GetConnectionDiagnosticsAsync();
}
