/*
 * Keeps a set of protected model names and, before a target model is needed, unloads other loaded
 * models to make room. ProtectModels replaces the whole set under _gate, and EnsureCapacityAsync
 * takes the current reference once under the same lock, so one eviction pass sees a single
 * consistent set. The loaded-model list from the inference manager decides which models are
 * unloaded, largest VRAM first.
 */
using WslContainerd.Logging.Abstractions;

namespace WslContainerd.Ollama;

/// <summary>
/// 常驻模型管理：受保护的模型（如路由与深度思考基座）常驻；为目标模型腾出空间时，
/// 按 /api/ps 换出其余已载入的模型。
/// </summary>
public sealed class OllamaModelResidentService
{
    private readonly IOllamaInferenceManager _inference;
    private readonly IWslContainerdLogger _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Never mutated after it is built, only swapped for a new set, so a snapshot taken under _gate
    /// can be read after the lock is released.
    /// </summary>
    private HashSet<string> _protected = new(StringComparer.OrdinalIgnoreCase);

    public OllamaModelResidentService(IOllamaInferenceManager inference, IWslContainerdLogger logger)
    {
        _inference = inference;
        _logger = logger;
    }

    /// <summary>设置常驻保护集（替换之前的集合；空名忽略）。</summary>
    public void ProtectModels(params string?[] models)
    {
        // Names are normalized here and in EnsureCapacityAsync, and compared case-insensitively,
        // so spelling variants of one model match the same entry.
        var set = new HashSet<string>(
            models.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => OllamaEndpoint.NormalizeName(m)),
            StringComparer.OrdinalIgnoreCase);
        lock (_gate) _protected = set;
    }

    /// <summary>
    /// 目标模型已载入时不动；否则换出未受保护的其他模型：estimatedVramMb 大于 0 时换到腾出的显存
    /// 足够为止（先换出占用大的），为 0（未知）时全部换出。
    /// </summary>
    public async Task EnsureCapacityAsync(string model, long estimatedVramMb, CancellationToken cancellationToken = default)
    {
        var loaded = await _inference.GetLoadedModelsAsync(cancellationToken).ConfigureAwait(false);
        if (loaded.Any(m => OllamaEndpoint.SameModel(m.Name, model)))
            return;

        HashSet<string> keep;
        lock (_gate) keep = _protected;
        var candidates = loaded
            .Where(m => !keep.Contains(OllamaEndpoint.NormalizeName(m.Name)))
            .OrderByDescending(m => m.SizeVram)
            .ToList();

        // Converts MB to bytes so it can be compared with the summed SizeVram values. For example,
        // 4096 MB becomes 4,294,967,296.
        var needBytes = estimatedVramMb * 1024L * 1024L;
        long freed = 0;
        foreach (var victim in candidates)
        {
            // When the estimate is 0 or negative this never breaks, so every unprotected model is
            // unloaded. For example, with a 6000 MB need and candidates of 5000 and 3000 MB, freed
            // reaches 5000 and then 8000, and the loop ends.
            if (estimatedVramMb > 0 && freed >= needBytes) break;
            cancellationToken.ThrowIfCancellationRequested();
            // Only unloads that report success add to freed, so a failed unload makes the loop try
            // the next candidate.
            if (await _inference.UnloadModelAsync(victim.Name, cancellationToken).ConfigureAwait(false))
            {
                freed += victim.SizeVram;
                _logger.LogInformation("为 {0} 换出常驻模型 {1}", model, victim.Name);
            }
        }
    }
}
