using Sydario.Memory.Integration;
using Sydario.Knowledge.Embedding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Sydario.App.Services;

/// <summary>
/// 将 Memory 的嵌入生成器适配为知识库 <see cref="IKnowledgeEmbeddingGenerator"/>。
/// 通过每次操作创建 scope 解析 <see cref="IMemoryEmbeddingGenerator"/>，避免单例捕获 Scoped 服务。
/// </summary>
public sealed class MemoryKnowledgeEmbeddingAdapter : IKnowledgeEmbeddingGenerator
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MemoryKnowledgeEmbeddingAdapter>? _logger;
    private readonly DefaultKnowledgeEmbeddingGenerator _fallback;

    public string ModelId { get; }

    public int Dim { get; }

    public MemoryKnowledgeEmbeddingAdapter(
        IServiceScopeFactory scopeFactory,
        ILogger<MemoryKnowledgeEmbeddingAdapter>? logger = null)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger;
        _fallback = new DefaultKnowledgeEmbeddingGenerator(
            1536,
            "kb-hash-v1-1536");

        // If resolving or querying the embedder throws here, construction still succeeds and the
        // adapter reports the hash fallback's dimension and model id.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var gen = scope.ServiceProvider.GetRequiredService<IMemoryEmbeddingGenerator>();
            // A non-positive dimension from the memory embedder falls back to 1536, which matches
            // the hash fallback's dimension, so the collection size stays consistent.
            Dim = gen.GetEmbeddingDimension() > 0 ? gen.GetEmbeddingDimension() : 1536;
            if (Dim != _fallback.Dim)
            {
                _fallback = new DefaultKnowledgeEmbeddingGenerator(Dim, $"kb-hash-v1-{Dim}");
            }
            var name = gen.GetModelName();
            ModelId = string.IsNullOrWhiteSpace(name) ? _fallback.ModelId : name;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Memory embedder unavailable at adapter init; using hash fallback metadata");
            Dim = _fallback.Dim;
            ModelId = _fallback.ModelId;
        }
    }

    /// <summary>
    /// Each call opens its own scope so a scoped embedder is never held by this adapter. A null,
    /// empty or other-sized vector, or any exception, falls through to the hash embedder. The result can then come
    /// from a different model than ModelId reports.
    /// </summary>
    public async Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var gen = scope.ServiceProvider.GetRequiredService<IMemoryEmbeddingGenerator>();
            var vec = await gen.GenerateEmbeddingAsync(text, cancellationToken).ConfigureAwait(false);
            if (vec is { Length: > 0 } && vec.Length == Dim)
            {
                return vec;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Memory embedding failed; falling back to hash embedder");
        }

        return await _fallback.EmbedAsync(text, cancellationToken).ConfigureAwait(false);
    }
}
