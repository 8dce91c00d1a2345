/*
 * Produces at most one opening line per user and session. It needs a digest lookup, reads the
 * user's latest digest preview, takes the form of address from the persona when a builder is
 * present, and claims the session key before returning the line. Every refusal or non-cancellation
 * failure returns a silent result rather than null.
 */
using Sydario.IntelligentRouting.Prompt;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Proactive;

/// <summary>
/// Speaks first only when an earlier conversation left a digest: the opening is a continuity line
/// built from that digest. Without a digest nothing is said. Each session is opened once.
/// </summary>
public sealed class ProactiveSessionOpenService : IProactiveSessionOpenService
{
    private readonly IWslContainerdLogger _logger;
    private readonly ILatestDigestLookup? _digestLookup;
    private readonly IPersonaContextBuilder? _personaBuilder;
    /// <summary>
    /// Sessions already greeted, keyed by trimmed user id and session id; only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _opened = new(StringComparer.Ordinal);

    public ProactiveSessionOpenService(
        IWslContainerdLogger logger,
        ILatestDigestLookup? digestLookup = null,
        IPersonaContextBuilder? personaBuilder = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _digestLookup = digestLookup;
        _personaBuilder = personaBuilder;
    }

    public async Task<ProactiveSessionOpenResult?> TryOpenAsync(
        string userId,
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        // Without a user or a digest lookup nothing can be said, so the result is silent at once.
        if (string.IsNullOrWhiteSpace(userId) || _digestLookup == null)
            return Silent();

        // A null session id counts as empty, so user " u1 " with no session gives the key "u1|".
        var key = $"{userId.Trim()}|{(sessionId ?? string.Empty).Trim()}";
        // The session is only claimed further down, so a session whose digest was empty or whose
        // lookup failed stays unclaimed and may still speak on a later call.
        if (_opened.ContainsKey(key))
            return Silent();

        try
        {
            var digest = (await _digestLookup.GetLatestDigestPreviewAsync(userId, cancellationToken).ConfigureAwait(false))?.Trim();
            if (string.IsNullOrWhiteSpace(digest))
                return Silent();

            // The default address 您 is kept when there is no persona builder or its address is
            // blank; a non-blank address is trimmed.
            var address = "您";
            if (_personaBuilder != null)
            {
                var persona = await _personaBuilder.BuildAsync(userId, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(persona.UserAddress))
                    address = persona.UserAddress.Trim();
            }

            // The session is claimed after the awaits; if two calls for the same session both pass
            // the earlier check, only the one whose add succeeds speaks.
            if (!_opened.TryAdd(key, 1))
                return Silent();

            // Trailing 。 marks are trimmed from the digest so the sentence does not end with a
            // doubled full stop.
            return new ProactiveSessionOpenResult
            {
                ShouldSpeak = true,
                Content = $"欢迎回来，{address}。上次我们聊到：{digest.TrimEnd('。')}。要接着聊吗？"
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of being turned into silence.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("会话开场白生成失败: {Error}", ex.Message);
            return Silent();
        }
    }

    private static ProactiveSessionOpenResult Silent() => new() { ShouldSpeak = false };
}
