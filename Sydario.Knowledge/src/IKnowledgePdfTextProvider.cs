/*
 * Declares PDF text-layer extraction, with an overload that takes KnowledgePdfExtractOptions; both
 * overloads report optional string progress.
 */
namespace Sydario.Knowledge;

/// <summary>仅抠 PDF 文本层。</summary>
public interface IKnowledgePdfTextProvider
{
    /// <summary>
    /// The cancellation token comes before progress, so skipping the token means naming the
    /// progress argument.
    /// </summary>
    Task<KnowledgePdfExtractResult> ExtractAsync(
        string filePath,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null);

    Task<KnowledgePdfExtractResult> ExtractAsync(
        string filePath,
        KnowledgePdfExtractOptions options,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null);
}
