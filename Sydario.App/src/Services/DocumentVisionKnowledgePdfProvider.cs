using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.Abstractions.Models;
using Sydario.Knowledge;

namespace Sydario.App.Services;

/// <summary>
/// PDF text for the knowledge base through document vision (014): the text layer where a page
/// has one, OCR for scanned pages when allowed.
/// </summary>
public sealed class DocumentVisionKnowledgePdfProvider : IKnowledgePdfTextProvider
{
    private readonly IDocumentVisionService _documentVision;

    public DocumentVisionKnowledgePdfProvider(IDocumentVisionService documentVision)
    {
        _documentVision = documentVision;
    }

    public Task<KnowledgePdfExtractResult> ExtractAsync(
        string filePath,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null) =>
        ExtractAsync(filePath, new KnowledgePdfExtractOptions(), cancellationToken, progress);

    public async Task<KnowledgePdfExtractResult> ExtractAsync(
        string filePath,
        KnowledgePdfExtractOptions options,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null)
    {
        options = KnowledgePdfExtractOptions.Normalize(options);
        if (!File.Exists(filePath))
            return new KnowledgePdfExtractResult { Success = false, Error = "文件不存在：" + filePath };

        var result = await _documentVision.ExtractDocumentTextAsync(filePath, new DocumentExtractOptions
        {
            AllowOcr = options.AllowOcr,
            EnableStructure = options.EnableStructure,
            MaxPages = options.MaxPages
        }, cancellationToken, progress).ConfigureAwait(false);

        if (!result.Success)
            return new KnowledgePdfExtractResult { Success = false, Error = result.Error ?? "PDF 文本提取失败" };

        return new KnowledgePdfExtractResult
        {
            Success = true,
            FullText = result.FullText,
            Pages = result.Pages
                .OrderBy(p => p.PageIndex)
                .Select(p => new KnowledgePdfPageText
                {
                    PageIndex = p.PageIndex,
                    Text = p.Text,
                    Source = p.ExtractionMode switch
                    {
                        PageExtractionMode.Ocr => "ocr",
                        PageExtractionMode.Mixed => "mixed",
                        _ => "text"
                    }
                })
                .ToList()
        };
    }
}
