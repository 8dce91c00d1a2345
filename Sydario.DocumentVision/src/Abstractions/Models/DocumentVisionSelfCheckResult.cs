/*
 * Self-check report: an overall Ok flag, model readiness, whether the OCR and structure engines
 * can be created, the models path, a message and detail lines.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

/// <summary>自检结果。</summary>
public sealed class DocumentVisionSelfCheckResult
{
    public bool Ok { get; set; }

    public bool ModelsReady { get; set; }

    public bool OcrEngineCreatable { get; set; }

    public bool StructureEngineCreatable { get; set; }

    public string ModelsPath { get; set; } = "";

    public string Message { get; set; } = "";

    public IReadOnlyList<string> Details { get; set; } = Array.Empty<string>();
}
