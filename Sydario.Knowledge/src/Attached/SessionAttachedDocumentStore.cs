/*
 * Keeps attached documents in memory, grouped first by user-and-session pair and then by document
 * ID. Lookups, listing, chunk search and hash matching all read from that one map.
 */
using System.Collections.Concurrent;

namespace Sydario.Knowledge.Attached;

/// <summary>进程内附带文档文本池。</summary>
public sealed class SessionAttachedDocumentStore
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, SessionAttachedDocument>> _bySession = new();

    /// <summary>
    /// Joins both IDs with a pipe, so user "u1" and session "s1" give "u1|s1".
    /// </summary>
    private static string Key(string userId, string sessionId) => $"{userId}|{sessionId}";

    public void Upsert(SessionAttachedDocument doc)
    {
        // Creates the session map on first use, and a document with an existing DocumentId
        // replaces the stored one.
        _bySession.GetOrAdd(Key(doc.UserId, doc.SessionId), _ => new())[doc.DocumentId] = doc;
    }

    public SessionAttachedDocument? Get(string userId, string sessionId, Guid documentId)
    {
        if (!_bySession.TryGetValue(Key(userId, sessionId), out var m)) return null;
        return m.TryGetValue(documentId, out var d) ? d : null;
    }

    public IReadOnlyList<SessionAttachedDocument> List(string userId, string sessionId)
    {
        if (!_bySession.TryGetValue(Key(userId, sessionId), out var m)) return Array.Empty<SessionAttachedDocument>();
        // Returns a new list sorted by FileName, not the live collection.
        return m.Values.OrderBy(d => d.FileName).ToList();
    }

    public SessionAttachedChunk? GetChunk(string userId, string sessionId, Guid chunkId)
    {
        foreach (var doc in List(userId, sessionId))
        {
            var c = doc.Chunks.FirstOrDefault(x => x.ChunkId == chunkId);
            if (c is not null) return c;
        }
        return null;
    }

    public SessionAttachedDocument? FindByContentHash(string userId, string sessionId, string contentHash)
    {
        // A blank hash matches nothing, and the comparison ignores case.
        if (string.IsNullOrWhiteSpace(contentHash)) return null;
        return List(userId, sessionId).FirstOrDefault(d =>
            string.Equals(d.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase));
    }
}
