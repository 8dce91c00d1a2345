using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Ollama;

/// <summary>
/// IOllamaContainerManager 的实现：镜像与容器名取自 OllamaServiceOptions。
/// </summary>
public sealed class OllamaContainerManager : IOllamaContainerManager
{
    private const string ContainerModelsPath = "/root/.ollama/models";

    private readonly IWslContainerdLogger _logger;
    private readonly IWslContainerdRuntime _runtime;
    private readonly OllamaServiceOptions _options;

    public OllamaContainerManager(IWslContainerdLogger logger, IWslContainerdRuntime runtime, OllamaServiceOptions? options = null)
    {
        _logger = logger;
        _runtime = runtime;
        _options = options ?? new OllamaServiceOptions();
    }

    public async Task<bool> StartAsync(string? storagePath, Action<string>? logCallback)
    {
        try
        {
            if (await _runtime.IsContainerRunningAsync(_options.ContainerName, logCallback).ConfigureAwait(false))
            {
                logCallback?.Invoke("✅ Ollama 容器已在运行");
                return true;
            }

            var volumes = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(storagePath))
            {
                try { Directory.CreateDirectory(storagePath); } catch { }
                volumes[storagePath] = ContainerModelsPath;
                // 挂载只在创建时生效：已有的同名容器先删掉，再按新的模型目录创建（模型在宿主目录里，不受影响）。
                if (await _runtime.ContainerExistsAsync(_options.ContainerName).ConfigureAwait(false))
                {
                    logCallback?.Invoke($"♻️ 按模型目录 {storagePath} 重建 Ollama 容器");
                    await _runtime.RemoveContainerAsync(_options.ContainerName).ConfigureAwait(false);
                }
            }

            var port = OllamaEndpoint.DefaultPort.ToString();
            logCallback?.Invoke($"🐳 启动 Ollama 容器 {_options.ContainerName}（{_options.ImageName}）...");
            var ok = await _runtime.RunContainerAsync(
                _options.ImageName,
                _options.ContainerName,
                new Dictionary<string, string> { [port] = port },
                new Dictionary<string, string>
                {
                    ["OLLAMA_HOST"] = $"0.0.0.0:{port}",
                    ["OLLAMA_MODELS"] = ContainerModelsPath
                },
                volumes,
                logCallback).ConfigureAwait(false);
            logCallback?.Invoke(ok ? "✅ Ollama 容器已启动" : "❌ Ollama 容器启动失败");
            return ok;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "启动 Ollama 容器时发生异常");
            logCallback?.Invoke($"❌ 启动 Ollama 容器异常: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> StopAsync()
    {
        try
        {
            return await _runtime.StopContainerAsync(_options.ContainerName).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "停止 Ollama 容器时发生异常");
            return false;
        }
    }

    public async Task<bool> IsRunningAsync()
    {
        try
        {
            return await _runtime.IsContainerRunningAsync(_options.ContainerName).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查 Ollama 容器状态时发生异常");
            return false;
        }
    }
}
