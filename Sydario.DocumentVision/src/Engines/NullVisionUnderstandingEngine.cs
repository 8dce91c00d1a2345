using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.Abstractions.Models;

namespace Sydario.DocumentVision.Engines;

/// <summary>未接入 Ollama 视觉引擎时的兜底（默认）。</summary>
public sealed class NullVisionUnderstandingEngine : IVisionUnderstandingEngine
{
    public bool IsAvailable => false;

    /// <summary>
    /// Always completes synchronously with Supported set to false and an error message; it never
    /// throws.
    /// </summary>
    public Task<VisionUnderstandResult> AnalyzeAsync(VisionUnderstandRequest request, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new VisionUnderstandResult
        {
            Supported = false,
            Error = "NotSupported: O0 未接入 Ollama 视觉引擎；仅预留接口与 needs_vision 标记。"
        });
    }
}
