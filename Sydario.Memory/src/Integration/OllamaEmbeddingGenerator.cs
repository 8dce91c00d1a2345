/*
 * Turns text into embedding vectors by calling the Ollama embed endpoint with a fixed model name.
 * Single-text generation catches any failure and delegates to the injected
 * DefaultMemoryEmbeddingGenerator, so callers get a vector instead of an exception. Batch
 * generation runs the single-text path concurrently, one call per text, so each text can fall back
 * on its own. The availability check sends a short probe through the same private Ollama call and
 * reports only whether it threw.
 */
using Microsoft.Extensions.Logging;
using WslContainerd.Ollama;

namespace Sydario.Memory.Integration;

/// <summary>
/// 基于 Ollama 的记忆嵌入向量生成器。
/// 如果生成失败，将回退到本地默认实现，保证功能可用性。
/// </summary>
public class OllamaEmbeddingGenerator : IMemoryEmbeddingGenerator
{
    private readonly IOllamaInferenceManager _inference;
    private readonly ILogger<OllamaEmbeddingGenerator> _logger;
    private readonly DefaultMemoryEmbeddingGenerator _fallback;
    private readonly string _modelName;
    private readonly int _embeddingDimension;

    public OllamaEmbeddingGenerator(
        IOllamaInferenceManager inference,
        ILogger<OllamaEmbeddingGenerator> logger,
        DefaultMemoryEmbeddingGenerator fallback)
    {
        _inference = inference ?? throw new ArgumentNullException(nameof(inference));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));

        // 可根据实际使用的 Ollama 模型调整
        _modelName = "nomic-embed-text";
        // This value is returned by GetEmbeddingDimension and sets the length of the zero vector
        // for blank input. Vectors returned by Ollama or the fallback are passed on without a
        // length check.
        _embeddingDimension = 768; // nomic-embed-text 的向量维度
    }

    public async Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only text returns an all-zero vector of the configured length
        // without calling Ollama.
        if (string.IsNullOrWhiteSpace(text))
        {
            _logger.LogWarning("输入文本为空，返回零向量");
            return new float[_embeddingDimension];
        }

        try
        {
            _logger.LogDebug("开始生成嵌入向量，文本长度: {0}, 模型: {1}", text.Length, _modelName);

            var vector = await GenerateOllamaEmbeddingAsync(text, cancellationToken);

            _logger.LogInformation("Ollama 嵌入向量生成完成，维度: {0}", vector.Length);
            return vector;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ollama 嵌入生成失败，使用回退实现");
            // Every exception, including cancellation and a null response, leads here. The
            // fallback receives the same text and token.
            return await _fallback.GenerateEmbeddingAsync(text, cancellationToken);
        }
    }

    public async Task<float[][]> GenerateEmbeddingsAsync(string[] texts, CancellationToken cancellationToken = default)
    {
        if (texts == null || texts.Length == 0)
        {
            return Array.Empty<float[]>();
        }

        try
        {
            _logger.LogDebug("开始批量生成嵌入向量，文本数量: {0}", texts.Length);
            var embeddings = new float[texts.Length][];

            var tasks = texts.Select(async (text, index) =>
            {
                // Each text goes through the single-text path with its own fallback, and each task
                // writes only to its own slot, so output order matches input order. All calls
                // start at once when WhenAll enumerates the tasks.
                embeddings[index] = await GenerateEmbeddingAsync(text, cancellationToken);
            });

            await Task.WhenAll(tasks);

            _logger.LogInformation("批量嵌入向量生成完成，数量: {0}", embeddings.Length);
            return embeddings;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量嵌入向量生成失败");
            throw;
        }
    }

    public int GetEmbeddingDimension() => _embeddingDimension;

    public string GetModelName() => _modelName;

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // 发送最小化请求检测可用性
            var test = "test";
            // The probe vector is discarded. Success means true, and any exception means false.
            await GenerateOllamaEmbeddingAsync(test, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ollama 嵌入服务不可用");
            return false;
        }
    }

    private async Task<float[]> GenerateOllamaEmbeddingAsync(string text, CancellationToken cancellationToken)
    {
        // 向量由 Ollama 的 embed 接口生成，失败时由调用方回退
        var vector = await _inference.EmbedAsync(_modelName, text, cancellationToken)
            ?? throw new InvalidOperationException($"Ollama 未返回嵌入向量: {_modelName}");

        // Logs at most the first 50 characters. Shorter texts are logged whole, because the range
        // end is clamped to the text length.
        _logger.LogDebug("Ollama 嵌入生成完成，文本: {0}, 向量维度: {1}", text[..Math.Min(50, text.Length)], vector.Length);
        return vector;
    }
}
