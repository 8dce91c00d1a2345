/*
 * Keeps one rolling digest per user and session in process memory, under a case-sensitive combined
 * key.
 */
using System;
using System.Collections.Concurrent;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 会话滚动摘要进程内缓存实现
/// </summary>
public sealed class SessionRollingDigestStore : ISessionRollingDigestStore
{
    private readonly ConcurrentDictionary<string, string> _cache = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public string? TryGet(string userId, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        return _cache.TryGetValue(BuildKey(userId, sessionId), out var value) ? value : null;
    }

    /// <inheritdoc />
    public void Set(string userId, string sessionId, string digest)
    {
        // A blank user or digest is ignored and leaves any stored value intact; otherwise the
        // trimmed digest overwrites it.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(digest))
        {
            return;
        }

        _cache[BuildKey(userId, sessionId)] = digest.Trim();
    }

    private static string BuildKey(string userId, string sessionId)
    {
        // Both parts are trimmed and a null session becomes empty, so " u1 " with a null session
        // gives "u1|".
        return $"{userId.Trim()}|{(sessionId ?? string.Empty).Trim()}";
    }
}
