namespace Sydario.AssetDistribution.Models;

/// <summary>模型 Manifest（CDN 上 models/manifest.json），JSON 属性名不区分大小写。</summary>
public sealed class ModelsManifest
{
    public List<ModelArtifact> Models { get; set; } = [];
}

/// <summary>可从 CDN 下载的模型包（tar 等）。</summary>
public sealed class ModelArtifact
{
    public string Id { get; set; } = "";

    /// <summary>Ollama 中的模型名，如 nomic-embed-text。</summary>
    public string? OllamaName { get; set; }

    public string Path { get; set; } = "";

    public string? Sha256 { get; set; }

    /// <summary>0 或负数表示未知。</summary>
    public long SizeBytes { get; set; }
}
