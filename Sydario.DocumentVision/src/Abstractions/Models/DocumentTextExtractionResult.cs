/*
 * Carries the outcome of an extraction: success flag or error text, whole-document text, per-page
 * results, an optional job id and the OCR and structure engine ids.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

public sealed class DocumentTextExtractionResult
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    public string FullText { get; set; } = "";

    public IReadOnlyList<DocumentVisionPageResult> Pages { get; set; } = Array.Empty<DocumentVisionPageResult>();

    public Guid? JobId { get; set; }

    public string? EngineOcr { get; set; }

    public string? EngineStructure { get; set; }
}
