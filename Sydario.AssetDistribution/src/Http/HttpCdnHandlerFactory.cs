/*
 * Builds the HttpMessageHandler used for CDN downloads, choosing WinHttpHandler on Windows and
 * SocketsHttpHandler elsewhere, both bounded by the given connect timeout. On the sockets path a
 * custom ConnectCallback resolves DNS itself and tries IPv4 addresses before IPv6 ones. Each
 * address gets its own 8-second limit, and an IOException is thrown once every address has failed.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace Sydario.AssetDistribution.Http;

/// <summary>
/// 创建 CDN 下载用的 HTTP 处理器：Windows 上使用 WinHTTP，其它平台使用 SocketsHttpHandler 并按 IPv4 优先建立连接。
/// </summary>
internal static class HttpCdnHandlerFactory
{
    public static HttpMessageHandler Create(TimeSpan connectTimeout)
    {
        if (OperatingSystem.IsWindows())
        {
            return CreateWinHttp(connectTimeout);
        }

        return CreateSockets(connectTimeout);
    }

    [SupportedOSPlatform("windows")]
    private static HttpMessageHandler CreateWinHttp(TimeSpan connectTimeout)
    {
        // ReceiveDataTimeout bounds each wait for body data and is six hours, separate from
        // connectTimeout. TCP keep-alive probes start after 30 s idle and repeat every 10 s.
        var receiveDataTimeout = TimeSpan.FromHours(6);
        var tcpKeepAliveTime = TimeSpan.FromSeconds(30);
        var tcpKeepAliveInterval = TimeSpan.FromSeconds(10);

        // connectTimeout covers sending the request and waiting for response headers. Up to 10
        // redirects are followed, and cookies are ignored.
        return new System.Net.Http.WinHttpHandler
        {
            SendTimeout = connectTimeout,
            ReceiveHeadersTimeout = connectTimeout,
            ReceiveDataTimeout = receiveDataTimeout,
            AutomaticRedirection = true,
            MaxAutomaticRedirections = 10,
            CookieUsePolicy = System.Net.Http.CookieUsePolicy.IgnoreCookies,
            TcpKeepAliveEnabled = true,
            TcpKeepAliveTime = tcpKeepAliveTime,
            TcpKeepAliveInterval = tcpKeepAliveInterval
        };
    }

    private static HttpMessageHandler CreateSockets(TimeSpan connectTimeout)
    {
        // Pooled connections are replaced after two minutes or 45 s idle, so new DNS results get
        // used. HTTP/2 pings are sent only while requests are active.
        return new System.Net.Http.SocketsHttpHandler
        {
            ConnectTimeout = connectTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(45),
            KeepAlivePingPolicy = System.Net.Http.HttpKeepAlivePingPolicy.WithActiveRequests,
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
            EnableMultipleHttp2Connections = true,
            ConnectCallback = PreferIpv4ConnectAsync
        };
    }

    private static async ValueTask<Stream> PreferIpv4ConnectAsync(
        System.Net.Http.SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var host = context.DnsEndPoint.Host;
        var port = context.DnsEndPoint.Port;

        IPAddress[] addresses;
        try
        {
            // If resolution throws, the socket connects to the DnsEndPoint by name instead. The
            // socket is disposed if that connect fails too, and the error is rethrown.
            addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            var fallbackSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            fallbackSocket.NoDelay = true;
            try
            {
                await fallbackSocket.ConnectAsync(context.DnsEndPoint, cancellationToken).ConfigureAwait(false);
                return new NetworkStream(fallbackSocket, ownsSocket: true);
            }
            catch
            {
                fallbackSocket.Dispose();
                throw;
            }
        }

        if (addresses.Length == 0)
        {
            throw new IOException($"DNS 未返回地址: {host}");
        }

        // Duplicates are removed, and since OrderBy is stable, IPv4 addresses come first in
        // resolver order, followed by the rest in resolver order.
        var ordered = addresses
            .Distinct()
            .OrderBy(static a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
            .ToArray();

        Exception? lastError = null;
        foreach (var ip in ordered)
        {
            Socket? socket = null;
            try
            {
                socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;

                // The linked source caps each address at 8 seconds and also follows the caller's
                // token. A failed attempt disposes its socket, records the error and moves on to
                // the next address.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(8));
                await socket.ConnectAsync(new IPEndPoint(ip, port), attemptCts.Token).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                lastError = ex;
                socket?.Dispose();
            }
        }

        // The last recorded error becomes the inner exception, and the message reports how many
        // addresses were tried.
        throw new IOException(
            $"无法连接 {host}:{port}（已按 IPv4 优先尝试 {ordered.Length} 个地址）",
            lastError);
    }
}
