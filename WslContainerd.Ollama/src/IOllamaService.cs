using WslContainerd.Services.Abstractions;

namespace WslContainerd.Ollama;

/// <summary>
/// Ollama 服务门面：容器、模型、推理、GPU 与网络管理的组合。
/// </summary>
public interface IOllamaService : IServiceModule
{
    /// <summary>以给定模型目录启动 Ollama 容器。</summary>
    Task<bool> StartAsync(string storagePath, Action<string>? logCallback = null);

    Task<bool> WaitForHostApiReadyAsync(Action<string>? logCallback = null);

    Task<string> ListModelsAsync();

    Task<List<OllamaModel>> GetDownloadedModelsAsync();

    Task<bool> IsModelDownloadedAsync(string modelName);

    Task<bool> DownloadModelAsync(string modelName, Action<DownloadProgressInfo>? progressCallback = null, CancellationToken cancellationToken = default);

    Task<bool> DeleteModelAsync(string modelName);

    Task<OllamaModel?> GetModelInfoAsync(string modelName);

    Task<string> GenerateSimpleTextAsync(string model, string prompt, float temperature = 0.7f, string? purpose = null);

    Task<string> ChatSimpleAsync(string model, string message, float temperature = 0.7f);

    Task StreamChatAsync(string model, string message, Action<string> progressCallback, float temperature = 0.7f);

    Task<bool> CheckGpuSupportAsync();

    Task<string> GetGpuInfoAsync();

    Task<bool> CheckPortMappingAsync();

    Task<bool> FixPortMappingAsync();

    Task<string> GetConnectionDiagnosticsAsync();

    /// <summary>逐个（按 Parallelism 并发）加载模型并生成 NumPredict 个 token，报告每个模型的结果。</summary>
    Task<WarmupResult> WarmupAsync(IEnumerable<string> models, WarmupOptions options, Action<string>? logCallback = null);
}
