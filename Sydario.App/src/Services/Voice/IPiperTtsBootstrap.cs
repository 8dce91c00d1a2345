/*
 * Makes the Piper speech-synthesis component ready on demand, with optional progress and
 * cancellation, and returns an ensure result rather than a bare flag.
 */
using Sydario.AssetDistribution.Models;

namespace Sydario.App.Services.Voice;

/// <summary>语音合成（Piper）组件的按需就绪入口。</summary>
public interface IPiperTtsBootstrap
{
    Task<PiperTtsEnsureResult> EnsureAsync(
        IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
