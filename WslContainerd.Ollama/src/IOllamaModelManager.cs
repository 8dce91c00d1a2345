namespace WslContainerd.Ollama;

/// <summary>
/// Ollama 模型管理（/api/tags、/api/show、/api/pull、/api/delete、/api/version）。
/// 服务不可达时给出结果而不抛出：列表为空、布尔为 false、信息为 null、版本为 "Unknown"。
/// </summary>
public interface IOllamaModelManager
{
    /// <summary>/api/tags 的原始 JSON；失败时为空串。</summary>
    Task<string> ListModelsAsync();

    Task<List<OllamaModel>> GetDownloadedModelsAsync();

    Task<bool> IsModelDownloadedAsync(string modelName);

    Task<OllamaModel?> GetModelInfoAsync(string modelName);

    /// <summary>拉取模型并逐行报告进度；失败返回 false，取消时抛出 OperationCanceledException。</summary>
    Task<bool> DownloadModelAsync(string modelName, Action<DownloadProgressInfo>? progressCallback = null, CancellationToken cancellationToken = default);

    Task<bool> DeleteModelAsync(string modelName);

    Task<string> GetVersionAsync();
}
