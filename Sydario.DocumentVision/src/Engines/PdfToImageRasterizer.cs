/*
 * Renders one PDF page to PNG bytes with PDFtoImage and counts pages with PdfPig. Each call opens
 * the file afresh and works synchronously behind a completed task.
 */
using System.Runtime.Versioning;
using Sydario.DocumentVision.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PDFtoImage;
using UglyToad.PdfPig;

namespace Sydario.DocumentVision.Engines;

/// <summary>基于 PDFtoImage（PDFium）按页光栅化，仅扫描页调用。</summary>
[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("macos")]
public sealed class PdfToImageRasterizer : IPageRasterizer
{
    private readonly ILogger<PdfToImageRasterizer> _logger;

    public PdfToImageRasterizer(ILogger<PdfToImageRasterizer>? logger = null)
    {
        _logger = logger ?? NullLogger<PdfToImageRasterizer>.Instance;
    }

    public Task<int> GetPdfPageCountAsync(string pdfPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var document = PdfDocument.Open(pdfPath);
        return Task.FromResult(document.NumberOfPages);
    }

    public Task<byte[]> RasterizePdfPageAsync(string pdfPath, int pageIndex, int dpi, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Page numbers are 1-based, the same numbering PdfTextLayerExtractor assigns, and zero or
        // below is rejected before the file is opened.
        if (pageIndex < 1) throw new ArgumentOutOfRangeException(nameof(pageIndex));

        using var stream = File.OpenRead(pdfPath);
        // The PNG is built in memory and then copied out by ToArray, so the image bytes exist
        // twice until the stream is disposed.
        using var output = new MemoryStream();
        var options = new RenderOptions(Dpi: dpi);
        // The renderer takes a zero-based page, so page 3 is rendered as index 2, and dpi is
        // passed through as given.
        Conversion.SavePng(output, stream, page: pageIndex - 1, options: options);
        _logger.LogDebug("Rasterize PDF page {Page} @ {Dpi}dpi → {Bytes} bytes", pageIndex, dpi, output.Length);
        return Task.FromResult(output.ToArray());
    }
}
