namespace Sydario.DocumentVision.Abstractions.Models;

/// <summary>
/// Mixed means a page used both embedded text and recognition.
/// </summary>
public enum PageExtractionMode
{
    TextLayer = 0,
    Ocr = 1,
    Mixed = 2,
}
