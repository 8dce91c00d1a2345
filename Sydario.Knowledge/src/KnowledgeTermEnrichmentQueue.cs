/*
 * Runs a background loop that takes document ids from a channel and, for each ready document,
 * sends a text sample to the local LLM and asks for aliases and keywords. It pulls the JSON out of
 * the reply and appends those terms after the ones already stored. The constructor starts the
 * loop, EnqueueDocument feeds it, and DisposeAsync stops it. A failure on one document is logged
 * and the loop moves on to the next id.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Sydario.IntelligentRouting.Capability;
using Sydario.Knowledge.Routing;
using Sydario.Knowledge.Storage;

namespace Sydario.Knowledge;

/// <summary>
/// Background queue that asks the local LLM for extra routing aliases and keywords of an imported
/// document and appends them after the stored ones (which keep priority). A failure or an
/// unavailable LLM leaves the document as imported.
/// </summary>
public sealed class KnowledgeTermEnrichmentQueue : IAsyncDisposable
{
    /// <summary>
    /// SingleReader matches the single loop started in the constructor. Being unbounded, writes
    /// succeed until the writer is completed.
    /// </summary>
    private readonly Channel<Guid> _channel = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions { SingleReader = true });
    private readonly KnowledgeRepository _repo;
    private readonly IKnowledgeLocalLlm _llm;
    private readonly IKnowledgeRoutingCatalog? _catalog;
    private readonly ILogger<KnowledgeTermEnrichmentQueue>? _logger;
    private readonly bool _enabled;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _worker;

    public KnowledgeTermEnrichmentQueue(
        KnowledgeRepository repo,
        IKnowledgeLocalLlm llm,
        IKnowledgeRoutingCatalog? catalog = null,
        ILogger<KnowledgeTermEnrichmentQueue>? logger = null,
        bool enableLlmTermEnrichment = true)
    {
        _repo = repo;
        _llm = llm;
        _catalog = catalog;
        _logger = logger;
        _enabled = enableLlmTermEnrichment;
        // The worker starts at construction and runs on the thread pool until DisposeAsync.
        _worker = Task.Run(ProcessLoopAsync);
    }

    /// <summary>Queues a document; ignored when LLM term enrichment is switched off.</summary>
    public void EnqueueDocument(Guid documentId)
    {
        // Once DisposeAsync has completed the writer, TryWrite returns false and the id is dropped
        // without notice.
        if (_enabled) _channel.Writer.TryWrite(documentId);
    }

    private async Task ProcessLoopAsync()
    {
        try
        {
            await foreach (var id in _channel.Reader.ReadAllAsync(_cts.Token))
            {
                // Only a cancellation of _cts ends the loop. Any other exception is logged and the
                // next id is read, including a cancellation that came from the LLM call itself.
                try { await EnrichAsync(id, _cts.Token); }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { break; }
                catch (Exception ex) { _logger?.LogWarning(ex, "KB term enrichment failed for {DocumentId}", id); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task EnrichAsync(Guid documentId, CancellationToken ct)
    {
        var doc = await _repo.GetByIdAsync(documentId);
        // Nothing re-queues a document skipped here, whether it was not ready or the LLM was
        // unavailable.
        if (doc is null || doc.Status != "ready" || !await _llm.IsAvailableAsync(ct)) return;

        var sample = await _repo.GetDocumentTextSampleAsync(documentId, 3000);
        var prompt =
            "从下列文档中抽取用户可能用来指代它的别名（aliases，至多 8 个）与主题关键词（keywords，至多 12 个）。" +
            "只输出 JSON，如 {\"aliases\":[\"...\"],\"keywords\":[\"...\"]}。\n" +
            $"文件名: {doc.OriginalFilename}\n正文:\n{sample}";
        var raw = await _llm.CompleteAsync(prompt, maxTokens: 256, timeout: TimeSpan.FromSeconds(60), cancellationToken: ct);
        // The match is greedy, from the first '{' to the last '}', so text around the JSON is
        // ignored. Malformed JSON throws, and the loop logs it.
        var match = Regex.Match(raw ?? "", @"\{[\s\S]*\}");
        if (!match.Success) return;
        var reply = JsonSerializer.Deserialize<TermReply>(match.Value, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (reply is null) return;

        // Re-read so a rename or alias edit made meanwhile is kept; stored terms come first.
        var fresh = await _repo.GetByIdAsync(documentId) ?? doc;
        var existing = KnowledgeRoutingMetadata.TryRead(fresh.MetadataJson, fresh.OriginalFilename)
                       ?? KnowledgeTermExtractor.FromFilenameOnly(fresh.OriginalFilename);
        var merged = new KnowledgeRoutingTerms
        {
            TitleStem = existing.TitleStem,
            Aliases = Merge(existing.Aliases, reply.Aliases, 16),
            Keywords = Merge(existing.Keywords, reply.Keywords, 24)
        };
        // Only the routing-term JSON, built from an empty base, is handed to the repository merge.
        // The user's catalog is then invalidated so routing sees the new terms.
        await _repo.MergeMetadataAsync(documentId, KnowledgeRoutingMetadata.MergeIntoMetadataJson(null, merged));
        _catalog?.Invalidate(fresh.UserId);
        _logger?.LogInformation("KB terms enriched {DocumentId} aliases={Aliases} keywords={Keywords}",
            documentId, merged.Aliases.Count, merged.Keywords.Count);
    }

    /// <summary>
    /// Stored terms come first, so they survive the cap. Example: first ["Q3 Report"] with added ["
    /// q3 report","x","budget"] gives ["Q3 Report","budget"]; "x" is under 2 chars and the
    /// duplicate loses by case-insensitive comparison.
    /// </summary>
    private static List<string> Merge(IReadOnlyList<string> first, List<string>? added, int max) =>
        first.Concat((added ?? new()).Select(s => (s ?? "").Trim()).Where(s => s.Length >= 2))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(max).ToList();

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops a pending read or LLM call, then the worker is awaited with its
        // errors swallowed. The token source is disposed last, after nothing can use it.
        _cts.Cancel();
        _channel.Writer.TryComplete();
        try { await _worker.ConfigureAwait(false); } catch { }
        _cts.Dispose();
    }

    private sealed class TermReply
    {
        public List<string>? Aliases { get; set; }
        public List<string>? Keywords { get; set; }
    }
}
