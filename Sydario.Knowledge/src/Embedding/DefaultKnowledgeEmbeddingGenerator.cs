namespace Sydario.Knowledge.Embedding;

/// <summary>
/// Model-free embedding: the text's terms (see <see cref="DocumentSimilarity"/>) hashed into a
/// vector of <see cref="Dim"/> signed buckets, L2-normalised; texts sharing words point the same way.
/// Used when the host registers no model-backed generator.
/// </summary>
public sealed class DefaultKnowledgeEmbeddingGenerator : IKnowledgeEmbeddingGenerator
{
    public DefaultKnowledgeEmbeddingGenerator(int dim = 1536, string? modelId = null)
    {
        Dim = dim > 0 ? dim : 1536;
        ModelId = string.IsNullOrWhiteSpace(modelId) ? $"kb-hash-v1-{Dim}" : modelId;
    }

    public string ModelId { get; }
    public int Dim { get; }

    public Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var vec = new float[Dim];
        foreach (var term in DocumentSimilarity.Terms(text))
        {
            // FNV-1a: stable across runs and processes, unlike string.GetHashCode.
            var h = 2166136261u;
            foreach (var c in term) h = (h ^ c) * 16777619u;
            vec[h % (uint)Dim] += (h & 0x80000000u) == 0 ? 1f : -1f;
        }
        var norm = MathF.Sqrt(vec.Sum(v => v * v));
        if (norm > 0)
            for (var i = 0; i < vec.Length; i++) vec[i] /= norm;
        return Task.FromResult(vec);
    }
}
