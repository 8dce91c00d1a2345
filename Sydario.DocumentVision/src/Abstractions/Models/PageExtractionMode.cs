namespace Sydario.DocumentVision.Abstractions.Models;

/// <summary>
/// Mixed means a page used both embedded text and recognition.
/// </summary>
public enum PageExtractionMode
{
    TextLayer = 0,
    Ocr = 1,
    Mixed = 2,

    /// <summary>A stored mode that could not be read back; the page is taken as still needing OCR.</summary>
    NeedsOcr = 3,
}
