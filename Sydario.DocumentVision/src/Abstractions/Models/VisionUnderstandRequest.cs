/*
 * Carries one page image for vision analysis, with the job id as a string, the page index, an
 * optional hint and optional nearby OCR blocks.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

public sealed class VisionUnderstandRequest
{
    public string JobId { get; set; } = "";

    public int PageIndex { get; set; }

    public byte[] ImageBytes { get; set; } = [];

    public string? Hint { get; set; }

    public IReadOnlyList<OcrBlock>? NearbyOcrBlocks { get; set; }
}
