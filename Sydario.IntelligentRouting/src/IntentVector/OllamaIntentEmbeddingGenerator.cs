/*
 * Produces intent embeddings by asking Ollama, through IOllamaInferenceManager, to embed text with
 * the configured model, and may first ask the resident-model service to make room. A failed or
 * empty response returns null and starts a two-minute cooldown, during which every call returns
 * null without contacting Ollama. The first successful vector fixes the probed dimension, and
 * CanPersist compares that dimension with the expected one before anything is written to the
 * intent store.
 */
namespace Sydario.IntelligentRouting.IntentVector;

using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

/// <summary>基于本地 Ollama 的意图嵌入（768d）</summary>
public sealed class OllamaIntentEmbeddingGenerator : IIntentEmbeddingGenerator
{
    private readonly IOllamaInferenceManager _ollama;
    private readonly IWslContainerdLogger _logger;
    private readonly OllamaModelResidentService? _modelResident;
    private readonly object _gate = new();
    private bool _loggedProbe;
    /// <summary>
    /// Stays 0 until the first successful embedding, so CanPersist returns false before then.
    /// </summary>
    private int _probedDimension;
    private DateTime _unavailableUntilUtc;

    public OllamaIntentEmbeddingGenerator(
        IOllamaInferenceManager ollama,
        IWslContainerdLogger logger,
        OllamaModelResidentService? modelResident = null)
    {
        _ollama = ollama ?? throw new ArgumentNullException(nameof(ollama));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _modelResident = modelResident;
    }

    public string ModelId => IntentVectorOptions.ModelId;

    /// <summary>
    /// Both the given dimension and the probed dimension must equal ExpectedDimension.
    /// </summary>
    public bool CanPersist(int dimension)
        => dimension == IntentVectorOptions.ExpectedDimension && _probedDimension == IntentVectorOptions.ExpectedDimension;

    public async Task<IntentEmbedding?> EmbedAsync(string text,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (DateTime.UtcNow < _unavailableUntilUtc)
            return null;

        if (_modelResident is not null)
        {
            try
            {
                await _modelResident.EnsureCapacityAsync(ModelId, estimatedVramMb: 0, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // 嵌入路径保守：换出失败仍尝试请求
            }
        }

        float[]? vec;
        try
        {
            // The catch filter excludes cancellation exceptions, so they propagate without
            // starting the cooldown.
            vec = await _ollama.EmbedAsync(ModelId, text, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            MarkUnavailable(ex.Message);
            return null;
        }

        if (vec is null || vec.Length == 0)
        {
            MarkUnavailable("empty");
            return null;
        }

        lock (_gate)
        {
            // Only the first vector is probed and logged; later vectors of another length are
            // returned unchanged and are not checked again.
            if (!_loggedProbe)
            {
                _loggedProbe = true;
                _probedDimension = vec.Length;
                _logger.LogInformation("intent_embed model={0} dim={1}", ModelId, vec.Length);
                if (vec.Length != IntentVectorOptions.ExpectedDimension)
                {
                    _logger.LogError(
                        "intent_embed 维度 {0} 与约定 {1} 不一致，拒绝写入意图库。升级模型需删除集合 {2} 后重建。",
                        vec.Length,
                        IntentVectorOptions.ExpectedDimension,
                        IntentVectorOptions.CollectionName);
                }
            }
        }

        return new IntentEmbedding(vec, vec.Length, ModelId);
    }

    private void MarkUnavailable(string reason)
    {
        // Each failure moves the cooldown end to two minutes from now, and requests resume after
        // that without any reset call.
        _unavailableUntilUtc = DateTime.UtcNow.AddMinutes(2);
        _logger.LogWarning("intent_embed 暂不可用，2 分钟内不再请求（{0}）。请确认已安装 {1}。",
            reason, ModelId);
    }
}
