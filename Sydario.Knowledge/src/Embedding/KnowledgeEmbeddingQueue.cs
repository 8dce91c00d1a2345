/*
 * Runs one background worker that reads document ids from an unbounded channel and embeds each
 * ready document's chunks into the vector store, recording progress in document metadata as
 * embed_pending, embed_ready or embed_failed. EnqueueDocument only writes the id; the loop started
 * in the constructor reads it and calls EmbedDocumentAsync, which clears the document's old
 * vectors and then embeds and upserts chunk by chunk with the model id. Success and failure
 * counters are shared with readers through Interlocked and Volatile. DisposeAsync cancels,
 * completes the channel, waits for the worker, then disposes the token source and gate.
 */
using System.Threading.Channels;
using Sydario.Knowledge;
using Sydario.Knowledge.Models;
using Sydario.Knowledge.Storage;
using Microsoft.Extensions.Logging;

namespace Sydario.Knowledge.Embedding;

/// <summary>
/// Background embed queue (enqueue → embed → status).
/// </summary>
public sealed class KnowledgeEmbeddingQueue : IAsyncDisposable
{
    private readonly Channel<Guid> _channel;
    private readonly KnowledgeRepository _repo;
    private readonly IKnowledgeEmbeddingGenerator _embedder;
    private readonly IKnowledgeVectorStore _vectors;
    private readonly ILogger<KnowledgeEmbeddingQueue>? _logger;
    private readonly Task _worker;
    /// <summary>
    /// Lets only one EmbedDocumentAsync run at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private int _success;
    private int _fail;

    public KnowledgeEmbeddingQueue(
        KnowledgeRepository repo,
        IKnowledgeEmbeddingGenerator embedder,
        IKnowledgeVectorStore vectors,
        ILogger<KnowledgeEmbeddingQueue>? logger = null)
    {
        _repo = repo;
        _embedder = embedder;
        _vectors = vectors;
        _logger = logger;
        _channel = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions
        {
            SingleReader = false, // a single-reader channel cannot Count (PendingApproximate)
            SingleWriter = false
        });
        // The worker starts at construction, so ids enqueued right away are picked up without a
        // separate start call.
        _worker = Task.Run(ProcessLoopAsync);
    }

    public int PendingApproximate => _channel.Reader.Count;
    public int SuccessCount => Volatile.Read(ref _success);
    public int FailCount => Volatile.Read(ref _fail);

    public void EnqueueDocument(Guid documentId)
    {
        // On an unbounded channel TryWrite fails only after the writer is completed, so ids
        // enqueued after DisposeAsync are dropped silently.
        _channel.Writer.TryWrite(documentId);
    }

    private async Task ProcessLoopAsync()
    {
        try
        {
            await foreach (var docId in _channel.Reader.ReadAllAsync(_cts.Token))
            {
                try
                {
                    await EmbedDocumentAsync(docId, _cts.Token);
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _fail);
                    _logger?.LogWarning(ex, "KB embed job failed for {DocumentId}", docId);
                    try
                    {
                        // A failure to record the status is swallowed so one bad document cannot
                        // stop the loop.
                        await _repo.MergeMetadataAsync(docId, KnowledgeTags.MergeEmbedStatus(null, "embed_failed"));
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task EmbedDocumentAsync(Guid documentId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var doc = await _repo.GetByIdAsync(documentId);
            // Missing documents, or ones whose status is not "ready", are skipped without a status
            // change and without touching either counter.
            if (doc == null || doc.Status != "ready")
                return;

            await _repo.MergeMetadataAsync(documentId, KnowledgeTags.MergeEmbedStatus(null, "embed_pending"));

            await _vectors.EnsureAsync(ct);
            // Clearing old vectors first means a re-run replaces the document's vectors and chunks
            // removed since the last run leave none behind.
            await _vectors.DeleteByDocumentAsync(documentId, ct);

            var chunks = await _repo.GetChunksForDocumentAsync(documentId);
            // A document without chunks is marked ready at once and does not count as a success.
            if (chunks.Count == 0)
            {
                await _repo.MergeMetadataAsync(documentId, KnowledgeTags.MergeEmbedStatus(null, "embed_ready"));
                return;
            }

            var batchSize = ResolveBatchSize();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Batches only group chunks; each chunk is still embedded one call at a time, e.g. 20
            // chunks with batch size 8 run as 8, 8 and 4.
            for (var i = 0; i < chunks.Count; i += batchSize)
            {
                ct.ThrowIfCancellationRequested();
                var batch = chunks.Skip(i).Take(batchSize).ToList();
                foreach (var chunk in batch)
                {
                    ct.ThrowIfCancellationRequested();
                    var vector = await _embedder.EmbedAsync(chunk.Content, ct);
                    // A chunk that yields no vector is skipped, and the document still ends as
                    // embed_ready.
                    if (vector == null || vector.Length == 0)
                        continue;

                    await _vectors.UpsertAsync(
                        chunk.Id,
                        chunk.UserId,
                        chunk.DocumentId,
                        vector,
                        ct,
                        _embedder.ModelId);

                    await _repo.UpdateChunkEmbeddingModelAsync(chunk.Id, _embedder.ModelId);
                }
            }

            // Only the status key is written, so changes made to the document during embedding
            // are kept.
            await _repo.MergeMetadataAsync(documentId, KnowledgeTags.MergeEmbedStatus(null, "embed_ready"));
            Interlocked.Increment(ref _success);
            _logger?.LogInformation(
                "KB embed done doc={DocumentId} chunks={Chunks} batch={Batch} ms={Ms} pending≈{Pending} ok={Ok} fail={Fail}",
                documentId, chunks.Count, batchSize, sw.ElapsedMilliseconds,
                PendingApproximate, SuccessCount, FailCount);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static int ResolveBatchSize()
    {
        try
        {
            var mem = GC.GetGCMemoryInfo();
            var total = mem.TotalAvailableMemoryBytes;
            // Below 2 GiB (2L << 30) gives 4, below 6 GiB gives 8, anything else, including a
            // non-positive total, gives 16; any exception gives 8.
            if (total > 0 && total < 2L << 30) return 4;
            if (total > 0 && total < 6L << 30) return 8;
            return 16;
        }
        catch
        {
            return 8;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before completing stops the running job instead of draining the queue, so ids
        // still queued are abandoned.
        _cts.Cancel();
        _channel.Writer.TryComplete();
        try
        {
            // Worker exceptions are swallowed so disposal always reaches the two Dispose calls
            // below.
            await _worker.ConfigureAwait(false);
        }
        catch
        {
        }

        _cts.Dispose();
        _gate.Dispose();
    }
}
