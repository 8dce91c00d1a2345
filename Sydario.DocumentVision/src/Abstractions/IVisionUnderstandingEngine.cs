/*
 * Declares an engine that analyzes a vision request, exposing only an availability flag and no id
 * or initialization step.
 */
using Sydario.DocumentVision.Abstractions.Models;

namespace Sydario.DocumentVision.Abstractions;

public interface IVisionUnderstandingEngine
{
    bool IsAvailable { get; }

    Task<VisionUnderstandResult> AnalyzeAsync(VisionUnderstandRequest request, CancellationToken cancellationToken = default);
}
