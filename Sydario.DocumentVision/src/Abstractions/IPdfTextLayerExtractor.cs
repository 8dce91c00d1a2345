/*
 * Declares reading a PDF's existing text layer into a read-only list of per-page text info.
 */
using Sydario.DocumentVision.Abstractions.Models;

namespace Sydario.DocumentVision.Abstractions;

public interface IPdfTextLayerExtractor
{
    Task<IReadOnlyList<PdfPageTextInfo>> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default);
}
