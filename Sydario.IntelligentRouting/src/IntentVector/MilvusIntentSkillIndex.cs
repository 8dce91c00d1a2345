/*
 * Holds intent vectors in an in-process index that answers every count and search, and writes
 * accepted entries through to a Milvus collection as best-effort persistence. Each upsert first
 * checks the vector dimension and updates memory, and only entries that memory accepted are passed
 * on to PersistManyAsync. Persistence reserves ids in a shared set so each kind and
 * normalized-text pair is sent at most once per process, and it releases the reservation on any
 * failure. After a failure other than cancellation, Milvus is no longer called for the rest of the
 * process, while the memory index keeps working.
 */
namespace Sydario.IntelligentRouting.IntentVector;

using WslContainerd.Logging.Abstractions;
using WslContainerd.Milvus;

public sealed class MilvusIntentSkillIndex : IIntentSkillIndex
{
    private readonly IMilvusService? _milvus;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// The only source for Count and SearchAsync; Milvus is never read in this class.
    /// </summary>
    private readonly InMemoryIntentSkillIndex _memory = new();
    /// <summary>
    /// Ids reserved for or written to Milvus in this process, always accessed under a lock on the
    /// set itself.
    /// </summary>
    private readonly HashSet<string> _persisted = new(StringComparer.Ordinal);
    /// <summary>
    /// Once set, PersistManyAsync returns at once; nothing in this class clears it.
    /// </summary>
    private bool _milvusUnavailable;

    public MilvusIntentSkillIndex(IWslContainerdLogger logger, IMilvusService? milvus = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _milvus = milvus;
    }

    public int Count => _memory.Count;

    public async Task<bool> UpsertAsync(string kind, string text, float[] vector,
        string source, CancellationToken cancellationToken = default)
    {
        if (vector.Length != IntentVectorOptions.ExpectedDimension)
        {
            _logger.LogError("intent_index 拒绝写入：维度 {0} != {1}", vector.Length, IntentVectorOptions.ExpectedDimension);
            return false;
        }

        // A rejection from memory stops here, while a later Milvus failure still leaves the result
        // true.
        if (!await _memory.UpsertAsync(kind, text, vector, source, cancellationToken).ConfigureAwait(false))
            return false;

        await PersistManyAsync(new[] { (kind, text, vector, source) }, skipDeletes: false, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<int> UpsertManyAsync(
        IReadOnlyList<(string Kind, string Text, float[] Vector, string Source)> items,
        CancellationToken cancellationToken = default)
    {
        if (items == null || items.Count == 0) return 0;

        var accepted = new List<(string Kind, string Text, float[] Vector, string Source)>(items.Count);
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (item.Vector.Length != IntentVectorOptions.ExpectedDimension)
            {
                _logger.LogError("intent_index 拒绝写入：维度 {0} != {1}", item.Vector.Length, IntentVectorOptions.ExpectedDimension);
                continue;
            }

            if (await _memory.UpsertAsync(item.Kind, item.Text, item.Vector, item.Source, cancellationToken).ConfigureAwait(false))
                accepted.Add(item);
        }

        if (accepted.Count == 0) return 0;

        // A batch made only of "seed" entries skips the delete-by-id pass; a single non-seed item
        // turns deletes back on for the whole batch.
        var skipDeletes = accepted.All(a =>
            string.Equals(a.Source, "seed", StringComparison.OrdinalIgnoreCase));
        await PersistManyAsync(accepted, skipDeletes, cancellationToken).ConfigureAwait(false);
        return accepted.Count;
    }

    public Task<IReadOnlyList<IntentSearchHit>> SearchAsync(float[] vector, int topK,
        CancellationToken cancellationToken = default)
        => _memory.SearchAsync(vector, topK, cancellationToken);

    private async Task PersistManyAsync(
        IReadOnlyList<(string Kind, string Text, float[] Vector, string Source)> items,
        bool skipDeletes,
        CancellationToken cancellationToken)
    {
        if (_milvus is null || _milvusUnavailable || items.Count == 0) return;

        var toInsert = new List<(string MemoryId, float[] Vector, string MetadataJson)>(items.Count);
        foreach (var item in items)
        {
            var text = IntentVectorMath.Normalize(item.Text);
            var id = IntentVectorMath.MemoryId(item.Kind, text);
            lock (_persisted)
            {
                // An id already in the set is skipped, so upserting the same kind and normalized
                // text again in this process does not rewrite Milvus, even with a new vector.
                if (!_persisted.Add(id))
                    continue;
            }

            var metadataJson = System.Text.Json.JsonSerializer.Serialize(
                new { kind = item.Kind, text, source = item.Source, v = 1 });
            toInsert.Add((id, item.Vector, metadataJson));
        }

        if (toInsert.Count == 0) return;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The dimension comes from the first item; every item has already passed the
            // ExpectedDimension check in the public methods.
            var dim = toInsert[0].Vector.Length;
            if (!await _milvus.CreateCollectionAsync(
                    IntentVectorOptions.CollectionName, dim).ConfigureAwait(false))
            {
                RollbackPersisted(toInsert.Select(t => t.MemoryId));
                MarkUnavailable("create");
                return;
            }

            // Deleting each memory_id before inserting keeps one row per id when an earlier
            // process already stored that entry.
            if (!skipDeletes)
            {
                foreach (var item in toInsert)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await _milvus.DeleteInCollectionByMemoryIdAsync(
                        IntentVectorOptions.CollectionName, item.MemoryId).ConfigureAwait(false);
                }
            }

            var vectors = toInsert.Select(t => t.Vector).ToArray();
            // The "text" field holds the serialized metadata JSON (kind, normalized text, source,
            // v=1), not the bare text.
            var metadatas = toInsert.Select(t => (Dictionary<string, object>)new Dictionary<string, object>
            {
                ["memory_id"] = t.MemoryId,
                ["text"] = t.MetadataJson
            }).ToArray();

            if (!await _milvus.InsertVectorsAsync(IntentVectorOptions.CollectionName, vectors, metadatas)
                    .ConfigureAwait(false))
            {
                RollbackPersisted(toInsert.Select(t => t.MemoryId));
                MarkUnavailable("insert");
                return;
            }

            _logger.LogInformation("intent_index Milvus 批量写入 {Count} 条（skipDeletes={Skip})",
                toInsert.Count, skipDeletes);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation releases the reservations and rethrows without disabling Milvus, so a
            // later call can still persist these ids.
            RollbackPersisted(toInsert.Select(t => t.MemoryId));
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception rolls back the reserved ids and disables
            // Milvus for the process.
            RollbackPersisted(toInsert.Select(t => t.MemoryId));
            MarkUnavailable(ex.Message);
        }
    }

    private void RollbackPersisted(IEnumerable<string> ids)
    {
        lock (_persisted)
        {
            foreach (var id in ids)
                _persisted.Remove(id);
        }
    }

    private void MarkUnavailable(string reason)
    {
        // Only the first switch to unavailable logs the warning.
        if (_milvusUnavailable) return;
        _milvusUnavailable = true;
        _logger.LogWarning("intent_index Milvus 不可用，本进程仅使用内存索引: {0}", reason);
    }
}
