/*
 * Retries a CDN operation while its failures look transient. ExecuteAsync lets a failure pass only
 * when attempts remain, IsTransient accepts it and cancellation is not requested; any other
 * failure propagates. Between attempts it reports a retry message and waits with doubling backoff.
 * Flatten turns an exception chain into one display string.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;

namespace Sydario.AssetDistribution.Http;

/// <summary>CDN 偶发 TLS/连接中断时重试，避免「零字节失败」。</summary>
internal static class CdnHttpRetry
{
    public static bool IsTransient(Exception ex)
    {
        // Walks the exception and every inner exception, so a transient cause wrapped in another
        // exception type still counts.
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is HttpRequestException or System.IO.IOException or SocketException or TimeoutException)
                return true;

            var msg = cur.Message;
            // Falls back to case-insensitive keyword matching on the message, including a Chinese
            // word for timeout.
            if (msg.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("transport", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("超时", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("timeout", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static string Flatten(Exception ex)
    {
        var parts = new System.Collections.Generic.List<string>();
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
        {
            // Goes from outermost to innermost, skipping blank messages and trimming the rest
            // before joining them with " | ".
            if (!string.IsNullOrWhiteSpace(cur.Message) && !parts.Contains(cur.Message))
                parts.Add(cur.Message.Trim());
        }

        return string.Join(" | ", parts);
    }

    public static async Task ExecuteAsync(
        Func<CancellationToken, Task> action,
        int maxAttempts,
        IProgress<Models.AcquireProgress>? progress,
        string operation,
        CancellationToken cancellationToken)
    {
        // With maxAttempts of zero or less the loop never runs, so the action is never called and
        // no error is raised.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                await action(cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < maxAttempts && IsTransient(ex) && !cancellationToken.IsCancellationRequested)
            {
                progress?.Report(new Models.AcquireProgress
                {
                    Message = $"CDN 连接中断，正在重试（{attempt}/{maxAttempts}）…",
                    BytesReceived = 0,
                    TotalBytes = null
                });

                // The delay is 900 ms times 2^(attempt-1): 900, 1800, then 3600 ms. Cancelling
                // during the wait throws instead of retrying.
                await Task.Delay(TimeSpan.FromMilliseconds(900 * Math.Pow(2, attempt - 1)), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }
}
