namespace Sydario.Knowledge;

/// <summary>
/// 视觉侧通道富化：为扫描件、图片型 PDF 补充视觉层文本
/// （见 <see cref="KnowledgeVisualEnrichmentResult"/>）。
/// 实现须在 DI 容器中可选注册；未注册时调用方跳过本步，主链路照常。
/// </summary>
public interface IKnowledgeVisualEnricher
{
    /// <summary>
    /// 本富化器能否处理给出的文件。
    /// </summary>
    bool CanHandle(string filePath);

    /// <summary>
    /// 对一个需要视觉补充的文件做视觉侧通道处理，返回视觉层结果。
    /// </summary>
    Task<KnowledgeVisualEnrichmentResult> EnrichAsync(
        string filePath,
        string? alreadyExtractedText,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null);
}
