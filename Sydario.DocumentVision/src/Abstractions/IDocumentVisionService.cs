/*
 * Declares the document vision service contract: readiness and self-check, a job queue whose
 * entries are enqueued, fetched by Guid, listed most recent first up to a limit, and cancelled,
 * plus direct text extraction from a file path that can report progress as strings.
 */
using Sydario.DocumentVision.Abstractions.Models;

namespace Sydario.DocumentVision.Abstractions;

public interface IDocumentVisionService
{
    Task EnsureReadyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other methods, the cancellation token here precedes the optional probeEngine
    /// flag, which defaults to false.
    /// </summary>
    Task<DocumentVisionSelfCheckResult> SelfCheckAsync(CancellationToken cancellationToken = default, bool probeEngine = false);

    Task<Guid> EnqueueAsync(DocumentVisionEnqueueRequest request, CancellationToken cancellationToken = default);

    Task<DocumentVisionJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DocumentVisionJob>> ListRecentJobsAsync(int limit = 30, CancellationToken cancellationToken = default);

    Task<bool> CancelAsync(Guid jobId, CancellationToken cancellationToken = default);

    Task<DocumentTextExtractionResult> ExtractDocumentTextAsync(string filePath, DocumentExtractOptions? options = null, CancellationToken cancellationToken = default, IProgress<string>? progress = null);
}
