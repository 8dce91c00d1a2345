/*
 * Runs conversation digests one user at a time in the background. Enqueue flags a user as pending
 * in the session store and queues the id. A timer first firing after 30 seconds, then every 45
 * seconds, drains the queue. A user is processed only if its pending flag can be consumed, each in
 * a fresh DI scope, followed by a two-minute pause before the next.
 */
using System.Collections.Concurrent;
using Sydario.IntelligentRouting.Prompt;
using Sydario.Memory.Services;
using Microsoft.Extensions.DependencyInjection;
using WslContainerd.Logging.Abstractions;
using Microsoft.Extensions.Hosting;

namespace Sydario.App.Services;

/// <summary>
/// 串行后台 digest：仅当新发送灌入 session store 的 digest_pending 信号时执行。
/// </summary>
public sealed class ConversationDigestScheduler : IConversationDigestScheduler, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IRoutingSessionStateStore _sessionStore;
    private readonly IWslContainerdLogger _logger;
    private readonly ConcurrentQueue<string> _queue = new();
    private readonly Timer _timer;
    private readonly TimeSpan _debounce = TimeSpan.FromMinutes(2);

    public ConversationDigestScheduler(
        IServiceScopeFactory scopeFactory,
        IRoutingSessionStateStore sessionStore,
        IWslContainerdLogger logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timer = new Timer(OnTick, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(45));
    }

    /// <summary>
    /// Timer callbacks are void, so every exception must be caught here; one escaping on a
    /// thread-pool thread would go unobserved and can end the process.
    /// </summary>
    private async void OnTick(object? state)
    {
        try
        {
            await DrainPendingAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Digest 调度 tick 失败: {Error}", ex.Message);
        }
    }

    public void Enqueue(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        _sessionStore.MarkDigestPending(userId);
        _queue.Enqueue(userId);
    }

    private async Task DrainPendingAsync()
    {
        // Ids repeated within one drain are skipped, so a user queued twice before a tick gets one
        // digest.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (_queue.TryDequeue(out var userId))
        {
            if (!seen.Add(userId))
            {
                continue;
            }

            if (!_sessionStore.TryConsumeDigestPending(userId))
            {
                continue;
            }

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetService<IConversationDigestService>();
                if (svc is null)
                {
                    // With no digest service registered the user is dropped without the pause, and
                    // its pending flag is already consumed.
                    continue;
                }

                var written = await svc.BuildDigestsForUserAsync(userId);
                _logger.LogInformation("后台 digest 完成: user={UserId} written={Count}", userId, written);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("后台 digest 失败 user={UserId}: {Error}", userId, ex.Message);
            }

            // The pause follows failures too, so a failing user still spaces out the next one.
            await Task.Delay(_debounce).ConfigureAwait(false);
        }
    }

    public void Dispose() => _timer.Dispose();
}
