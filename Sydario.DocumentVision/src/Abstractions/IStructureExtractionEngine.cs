/*
 * Declares a structure extraction engine with an id, an availability flag and an initialization
 * step; extraction takes page image bytes together with an OCR result passed as a hint.
 */
using Sydario.DocumentVision.Abstractions.Models;

namespace Sydario.DocumentVision.Abstractions;

public interface IStructureExtractionEngine
{
    string EngineId { get; }

    bool IsAvailable { get; }

    Task EnsureInitializedAsync(CancellationToken cancellationToken = default);

    Task<StructureEngineResult> ExtractAsync(byte[] imageBytes, OcrEngineResult ocrHint, CancellationToken cancellationToken = default);
}
