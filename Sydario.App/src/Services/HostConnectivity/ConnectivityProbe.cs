/*
 * Opens TCP connections to local ports with a time limit to find which ports have nothing
 * listening. Both the startup guard and the runtime monitor call it, before and after forwarding
 * is set up.
 */
using System.Net.Sockets;

namespace Sydario.App.Services.HostConnectivity;

/// <summary>TCP 探测：判断 127.0.0.1 指定端口是否有服务监听（端口转发是否已就绪）。</summary>
public static class ConnectivityProbe
{
    /// <summary>尝试 TCP 连接，超时即视为不可达。</summary>
    public static async Task<bool> CanConnectAsync(string host, int port, int timeoutMs = 1500)
    {
        try
        {
            using var client = new TcpClient();
            var connect = client.ConnectAsync(host, port);
            // Races the connect against a delay. If the delay wins, the port counts as
            // unreachable, and disposing the client abandons the pending connect.
            var done = await Task.WhenAny(connect, Task.Delay(timeoutMs));
            if (done != connect)
                return false;
            // Awaiting the finished connect rethrows a refused or failed connection, and the catch
            // turns that into false.
            await connect;
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>返回当前不可达的端口列表。</summary>
    public static async Task<IReadOnlyList<int>> ProbeFailedPortsAsync(
        IEnumerable<int> ports, string host = "127.0.0.1", int timeoutMs = 1500)
    {
        var failed = new List<int>();
        // Duplicates are dropped and ports are probed one after another, so the worst case is the
        // distinct port count times timeoutMs: three dead ports at 1500 ms take about 4.5 s.
        foreach (var port in ports.Distinct())
        {
            if (!await CanConnectAsync(host, port, timeoutMs))
                failed.Add(port);
        }

        return failed;
    }
}
