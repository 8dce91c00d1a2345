namespace WslContainerd.Ollama;

/// <summary>
/// Ollama 推理（/api/generate、/api/chat、/api/embed、/api/ps）。
/// 生成与对话在服务出错时抛出异常（调用方各自回退）；GenerateSimpleTextAsync 出错时返回空串。
/// </summary>
public interface IOllamaInferenceManager
{
    /// <summary>不流式生成。</summary>
    Task<OllamaGenerateResponse> GenerateTextAsync(OllamaGenerateRequest request, CancellationToken? cancellationToken = null);

    /// <summary>流式生成；按增量回调 thinking 与正文，返回累计结果。</summary>
    Task<OllamaGenerateResponse> GenerateTextStreamAsync(
        OllamaGenerateRequest request,
        Action<string>? onThinkingDelta,
        Action<string>? onResponseDelta,
        CancellationToken cancellationToken = default);

    /// <summary>流式生成，只回调正文增量。</summary>
    Task StreamGenerateTextAsync(OllamaGenerateRequest request, Action<string> onChunk, CancellationToken cancellationToken = default);

    /// <summary>不流式对话。</summary>
    Task<OllamaChatResponse> ChatAsync(OllamaChatRequest request, CancellationToken? cancellationToken = null);

    /// <summary>流式对话，只回调正文增量。</summary>
    Task StreamChatAsync(OllamaChatRequest request, Action<string> onChunk, CancellationToken cancellationToken = default);

    /// <summary>单轮生成的简化入口；purpose 记为耗时场景。失败时返回空串。</summary>
    Task<string> GenerateSimpleTextAsync(string model, string prompt, float temperature = 0.7f, string? purpose = null);

    /// <summary>文本嵌入；服务无向量时返回 null。</summary>
    Task<float[]?> EmbedAsync(string model, string text, CancellationToken cancellationToken = default);

    /// <summary>当前载入内存/显存的模型（/api/ps）。</summary>
    Task<IReadOnlyList<OllamaRunningModel>> GetLoadedModelsAsync(CancellationToken cancellationToken = default);

    /// <summary>立即卸载模型（keep_alive=0）。</summary>
    Task<bool> UnloadModelAsync(string model, CancellationToken cancellationToken = default);
}
