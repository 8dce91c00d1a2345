/*
 * Defines the extractor contract: CanHandle selects an extractor by extension, and ExtractAsync
 * reads a path, optionally under DocumentExtractLimits.
 */
namespace Sydario.Knowledge.Parsing;

/// <summary>将本地文件转为纯文本，供知识库切块入库。</summary>
public interface IDocumentTextExtractor
{
    bool CanHandle(string extension);

    Task<ExtractionResult> ExtractAsync(string path, CancellationToken cancellationToken = default);
    Task<ExtractionResult> ExtractAsync(string path, DocumentExtractLimits limits, CancellationToken cancellationToken = default);
}
