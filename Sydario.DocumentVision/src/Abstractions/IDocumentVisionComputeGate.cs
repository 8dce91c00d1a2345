/*
 * Declares an awaitable acquisition that yields a disposable handle, cancelable by token.
 */
namespace Sydario.DocumentVision.Abstractions;

public interface IDocumentVisionComputeGate
{
    Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default);
}
