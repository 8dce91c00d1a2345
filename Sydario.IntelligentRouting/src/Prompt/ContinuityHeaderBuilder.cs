/*
 * Builds a short header that reintroduces the assistant when a session is new or has been idle
 * past a threshold, four hours by default. The session store decides whether to emit and supplies
 * the last topic; when it has none, the newest qualifying user message is read from PostgreSQL,
 * and an optional digest lookup adds a recent summary. Output is Chinese only when locale is
 * exactly "zh". The builder only reads the store and never touches the session itself.
 */
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Prompt;

public sealed class ContinuityHeaderBuilder : IContinuityHeaderBuilder
{
    public static readonly TimeSpan DefaultIdleThreshold = TimeSpan.FromHours(4);

    private readonly IRoutingSessionStateStore _sessionStore;
    private readonly IPostgreSQLService? _pg;
    private readonly ILatestDigestLookup? _digestLookup;
    private readonly IWslContainerdLogger _logger;
    private readonly TimeSpan _idleThreshold;

    public ContinuityHeaderBuilder(
        IRoutingSessionStateStore sessionStore,
        IWslContainerdLogger logger,
        IPostgreSQLService? pg = null,
        ILatestDigestLookup? digestLookup = null,
        TimeSpan? idleThreshold = null)
    {
        _sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pg = pg;
        _digestLookup = digestLookup;
        _idleThreshold = idleThreshold ?? DefaultIdleThreshold;
    }

    public async Task<string?> BuildIfNeededAsync(
        string userId,
        string? sessionId,
        PersonaContext persona,
        string locale,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        // Returns null when the store holds a recent entry for this user and session, so a header
        // is produced only on first contact or after the idle threshold has passed.
        if (!_sessionStore.ShouldEmitContinuity(userId, sessionId, _idleThreshold))
        {
            return null;
        }

        var sb = new System.Text.StringBuilder();
        var addr = string.IsNullOrWhiteSpace(persona.UserAddress) ? (locale == "zh" ? "您" : "you") : persona.UserAddress;
        if (locale == "zh")
        {
            sb.AppendLine($"我是 {persona.AgentName}，称呼你为「{addr}」。");
        }
        else
        {
            sb.AppendLine($"I am {persona.AgentName}; I address you as \"{addr}\".");
        }

        // The store's cached preview wins; the database is queried only when the store has no
        // topic for this key.
        var topic = _sessionStore.GetLastTopic(userId, sessionId) ?? await TryLoadLastUserMessageAsync(userId, cancellationToken);
        if (!string.IsNullOrWhiteSpace(topic))
        {
            sb.AppendLine(locale == "zh" ? $"上次聊到：{topic}" : $"Last topic: {topic}");
        }

        if (_digestLookup != null)
        {
            var digest = await _digestLookup.GetLatestDigestPreviewAsync(userId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(digest))
            {
                sb.AppendLine(locale == "zh" ? $"最近摘要：{digest}" : $"Recent digest: {digest}");
            }
        }

        return sb.ToString().Trim();
    }

    private async Task<string?> TryLoadLastUserMessageAsync(string userId, CancellationToken ct)
    {
        if (_pg == null)
        {
            return null;
        }

        try
        {
            // The window runs from 30 days before the next UTC midnight up to that midnight, so it
            // covers today plus the previous 29 full days.
            var to = DateTime.UtcNow.Date.AddDays(1);
            var from = to.AddDays(-30);
            var (messages, _, _) = await _pg.QueryMessagesByUserTimeRangeAsync(
                userId, from, to, limit: 40, cancellationToken: ct);
            for (var i = messages.Count - 1; i >= 0; i--)
            {
                var m = messages[i];
                if (m.Role != Sydario.PostgreSQL.Models.MessageRole.User)
                {
                    continue;
                }

                var c = (m.Content ?? string.Empty).Trim();
                // Empty messages and messages containing any of three fixed Chinese phrases are
                // skipped, and the backward scan moves on to the next earlier item.
                if (c.Length == 0 ||
                    c.Contains("聊过什么", StringComparison.Ordinal) ||
                    c.Contains("汇总", StringComparison.Ordinal) ||
                    c.Contains("详细列出", StringComparison.Ordinal))
                {
                    continue;
                }

                // Keeps at most 120 characters and appends an ellipsis, the same preview length
                // the session store uses.
                return c.Length > 120 ? c[..120] + "…" : c;
            }
        }
        catch (Exception ex)
        {
            // A query failure is logged and treated as no topic, so the header is still built.
            _logger.LogWarning("加载上次话题失败: {Error}", ex.Message);
        }

        return null;
    }
}
