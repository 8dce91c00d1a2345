/*
 * Lets one caller at a time run compute work: AcquireAsync waits for the single slot and returns a
 * handle whose Dispose frees it.
 */
using Sydario.DocumentVision.Abstractions;

namespace Sydario.DocumentVision.Engines;

/// <summary>与 Sydario.OCR ComputeServiceGate 同构的单槽计算闸门。</summary>
public sealed class DocumentVisionComputeGate : IDocumentVisionComputeGate
{
    private readonly SemaphoreSlim _sem = new(1, 1);

    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        await _sem.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(_sem);
    }

    private sealed class Releaser : IDisposable
    {
        private SemaphoreSlim? _sem;

        public Releaser(SemaphoreSlim sem) => _sem = sem;

        public void Dispose()
        {
            // Swapping the field to null first makes a second Dispose a no-op instead of an extra
            // Release.
            var sem = Interlocked.Exchange(ref _sem, null);
            sem?.Release();
        }
    }
}
