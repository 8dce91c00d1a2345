/*
 * Per-page text-layer facts: page index, character count, extracted text and whether the page
 * needs OCR.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

public sealed class PdfPageTextInfo
{
    public int PageIndex { get; set; }

    public int CharCount { get; set; }

    public bool NeedsOcr { get; set; }

    public string Text { get; set; } = "";
}
