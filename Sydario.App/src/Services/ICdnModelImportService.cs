using Sydario.AssetDistribution.Models;

namespace Sydario.App.Services;

/// <summary>
/// 从模型中心（CDN）转录一个 Ollama 命名模型到本机 Ollama，并按需登记到本机模型目录。
/// 供 <c>ModelDownloadWindow</c> 与「去下载功能模型」（启动自检的语义链缺失项）共用。
/// </summary>
public interface ICdnModelImportService
{
    /// <summary>将指定 Ollama 模型从模型中心导入本机；<paramref name="registerInCatalog"/> 为 true 时登记到本机模型目录。</summary>
    Task ImportFromCdnAsync(
        string ollamaName,
        string? displayName = null,
        IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool registerInCatalog = true);
}
