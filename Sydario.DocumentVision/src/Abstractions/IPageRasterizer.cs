/*
 * Declares rendering one PDF page, chosen by index, to image bytes at a given DPI, and counting
 * pages.
 */
namespace Sydario.DocumentVision.Abstractions;

public interface IPageRasterizer
{
    Task<byte[]> RasterizePdfPageAsync(string pdfPath, int pageIndex, int dpi, CancellationToken cancellationToken = default);

    Task<int> GetPdfPageCountAsync(string pdfPath, CancellationToken cancellationToken = default);
}
