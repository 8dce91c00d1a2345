namespace WslContainerd.Ollama;

/// <summary>
/// 经 IWslContainerdRuntime 运行 Ollama 容器（端口 11434）。
/// </summary>
public interface IOllamaContainerManager
{
    /// <summary>启动容器；给出 storagePath 时把它挂为容器内的模型目录。</summary>
    Task<bool> StartAsync(string? storagePath, Action<string>? logCallback);

    Task<bool> StopAsync();

    Task<bool> IsRunningAsync();
}
