/*
 * Reads each page's embedded text layer with PdfPig and marks pages whose text is too sparse to
 * use, so they go to OCR. Pages are numbered from 1 in document order, and the raw text is kept
 * while the threshold is tested on a whitespace-collapsed, trimmed copy. All work is synchronous,
 * and the finished list is wrapped in a completed task.
 */
using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.Abstractions.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace Sydario.DocumentVision.Engines;

/// <summary>PdfPig 文本层逐页抽取，判定 needs_ocr。</summary>
public sealed class PdfTextLayerExtractor : IPdfTextLayerExtractor
{
    /// <summary>默认文本层字符阈值；低于此值视为扫描件页，走 OCR（默认 40）。</summary>
    public const int NeedsOcrCharThreshold = 40;

    private readonly ILogger<PdfTextLayerExtractor> _logger;

    public PdfTextLayerExtractor(ILogger<PdfTextLayerExtractor>? logger = null)
    {
        _logger = logger ?? NullLogger<PdfTextLayerExtractor>.Instance;
    }

    public Task<IReadOnlyList<PdfPageTextInfo>> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing path fails here, before PdfPig is asked to open anything.
        if (!File.Exists(pdfPath)) throw new FileNotFoundException("PDF 不存在", pdfPath);
        var list = new List<PdfPageTextInfo>();
        using var document = PdfDocument.Open(pdfPath);
        var index = 0;
        foreach (var page in document.GetPages())
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            var text = page.Text ?? "";
            // Layout whitespace would otherwise count toward the threshold: raw text "  a \n\n b "
            // collapses to "a b", a count of 3, far below 40, so that page is marked for OCR.
            var effective = Regex.Replace(text, @"\s+", " ").Trim();
            var charCount = effective.Length;
            var needsOcr = charCount < NeedsOcrCharThreshold;
            list.Add(new PdfPageTextInfo
            {
                PageIndex = index,
                Text = text,
                CharCount = charCount,
                NeedsOcr = needsOcr
            });
        }
        _logger.LogDebug("PdfPig 抽取 {Count} 页，needs_ocr={Needs}", list.Count, list.Count(p => p.NeedsOcr));
        return Task.FromResult<IReadOnlyList<PdfPageTextInfo>>(list);
    }
}
