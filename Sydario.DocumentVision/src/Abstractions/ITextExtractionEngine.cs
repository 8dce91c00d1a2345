/*
 * Declares an OCR engine contract: an id, an availability flag, an initialization step, and
 * recognition of image bytes into an OcrEngineResult.
 */
using Sydario.DocumentVision.Abstractions.Models;

namespace Sydario.DocumentVision.Abstractions;

public interface ITextExtractionEngine
{
    string EngineId { get; }

    bool IsAvailable { get; }

    Task EnsureInitializedAsync(CancellationToken cancellationToken = default);

    Task<OcrEngineResult> RecognizeAsync(byte[] imageBytes, CancellationToken cancellationToken = default);
}
