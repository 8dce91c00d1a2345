// Stands in for the CDN (an outside server): serves a local folder over HTTP on 127.0.0.1,
// with "Range: bytes=N-" answered as 206, as the CDN transport's resume expects.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Sydario.Tests.AssetDistribution;

internal sealed class LocalCdn : IDisposable
{
    /// <summary>
    /// Listens on the prefix built in the constructor; closing it in Dispose is what ends
    /// LoopAsync.
    /// </summary>
    private readonly HttpListener _listener = new();
    private readonly string _root;

    /// <summary>Every request as "path|Range header" (Range empty when absent).</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>Paths whose first answer is cut off after this many bytes (the connection drops).</summary>
    public ConcurrentDictionary<string, int> CutOnce { get; } = new();

    public string BaseUrl { get; }

    public LocalCdn(string root)
    {
        _root = root;
        // Binding port 0 lets the OS pick a free port, and the probe is stopped so HttpListener
        // can take it. The trailing slash in BaseUrl is required for an HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The accept loop runs in the background, and the constructor returns once listening has
        // started.
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, which is how the loop exits.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Each request is served on its own task, so a response held open by CutOnce does not
            // block other requests.
            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        // The leading slash is trimmed so that Path.Combine treats the path as relative to the
        // root instead of replacing the root with it.
        var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        var range = ctx.Request.Headers["Range"] ?? "";
        Requests.Enqueue($"{path}|{range}");
        var res = ctx.Response;
        var file = Path.Combine(_root, path);
        if (!File.Exists(file)) { res.StatusCode = 404; res.Close(); return; }

        var bytes = await File.ReadAllBytesAsync(file);
        var start = 0;
        // Only open-ended ranges are honoured; any other Range value is ignored and the whole file
        // goes out with 200. For example, bytes=100- on a 150-byte file gives 206, Content-Range
        // bytes 100-149/150 and 50 bytes.
        if (range.StartsWith("bytes=") && range.EndsWith('-'))
        {
            start = int.Parse(range[6..^1]);
            // A start at or past the end gets 416, as bytes=150- does on a 150-byte file.
            if (start >= bytes.Length) { res.StatusCode = 416; res.Close(); return; }
            res.StatusCode = 206;
            res.AddHeader("Content-Range", $"bytes {start}-{bytes.Length - 1}/{bytes.Length}");
        }

        res.ContentLength64 = bytes.Length - start;
        // TryRemove makes the cut apply once per path, so a retry of the same path gets the full
        // answer.
        if (CutOnce.TryRemove(path, out var cut))
        {
            // The content length already promised the whole remainder, so the client sees a short
            // body when the connection is aborted after the pause.
            await res.OutputStream.WriteAsync(bytes.AsMemory(start, cut));
            await res.OutputStream.FlushAsync();
            await Task.Delay(300);
            res.Abort();
            return;
        }

        await res.OutputStream.WriteAsync(bytes.AsMemory(start));
        res.Close();
    }

    public void Dispose() => _listener.Close();
}
