/*
 * Per-page OCR output. When the worker fails, OutOfProcessOcrEngine returns empty text and blocks
 * with Error set.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

/// <summary>单页 OCR 引擎输出。</summary>
public sealed class OcrEngineResult
{
    public string Text { get; set; } = "";

    public double MeanConfidence { get; set; }

    public List<OcrBlock> Blocks { get; set; } = new();

    public string EngineId { get; set; } = "";

    public string? Error { get; set; }
}
