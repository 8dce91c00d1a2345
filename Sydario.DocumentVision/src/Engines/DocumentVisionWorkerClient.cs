/*
 * Runs the worker executable as a long-lived child process in --serve mode and exchanges one JSON
 * line per request over its stdin and stdout. SendAsync moves the blocking work onto a pool
 * thread; SendOnceUnlocked holds _gate for a whole exchange, starts the process on demand through
 * EnsureProcessUnlocked, writes the request and polls stdout until a matching response, a timeout,
 * an exit or a read failure. Every channel failure kills the process through KillUnlocked, so the
 * next call starts a fresh worker. Because requests, SetDeviceOverride, Reset and Dispose all take
 * the same lock, requests run one at a time and a device change never interrupts a request in
 * flight.
 */
using System.Text;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Sydario.DocumentVision.Engines;

/// <summary>
/// 驻留 x64 Worker 的请求/响应客户端。每个请求带 id，靠严格判等避免读到上一条的残留响应。
/// 协议传输约定：stdout 一行以 <see cref="ProtocolPrefix"/> 起头才是响应；其余一律忽略。
/// </summary>
public sealed class DocumentVisionWorkerClient : IDisposable
{
    /// <summary>Worker stdout 协议行前缀。</summary>
    public const string ProtocolPrefix = "SYDARIO_DV:";

    /// <summary>
    /// Both directions use UTF-8 without a BOM so the first request line does not start with a
    /// byte-order mark.
    /// </summary>
    private static readonly System.Text.Encoding Utf8NoBom = new UTF8Encoding(false);
    /// <summary>
    /// Null properties are omitted, so a request without an image path carries no imagePath key at
    /// all.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ILogger<DocumentVisionWorkerClient> _logger;
    /// <summary>
    /// Guards the process, both stream wrappers, the id counter, the disposed flag and the device
    /// override.
    /// </summary>
    private readonly object _gate = new();
    private Process? _process;
    private StreamWriter? _stdin;
    private StreamReader? _stdout;
    /// <summary>
    /// Ids start at 1 and keep increasing across worker restarts, so a request id is never 0 and a
    /// late reply from an earlier request cannot match a newer one.
    /// </summary>
    private int _nextId = 1;
    private bool _disposed;
    /// <summary>
    /// Null means the environment preference is used at the next start.
    /// </summary>
    private string? _deviceOverride;

    public DocumentVisionWorkerClient(ILogger<DocumentVisionWorkerClient>? logger = null)
    {
        _logger = logger ?? NullLogger<DocumentVisionWorkerClient>.Instance;
    }

    /// <summary>当前是否有存活的 Worker 进程。</summary>
    public bool IsProcessAlive
    {
        get
        {
            lock (_gate)
                return _process is { HasExited: false };
        }
    }

    public string WorkerExePath => DocumentVisionPaths.ResolveWorkerExePath();

    public bool WorkerExeExists => File.Exists(WorkerExePath);

    /// <summary>杀掉 Worker 进程。</summary>
    public void Reset()
    {
        lock (_gate)
            KillUnlocked();
    }

    /// <summary>进程级指定 Paddle device（auto/blas/default/gpu/mkldnn）；下次启动 Worker 前注入环境变量。</summary>
    public void SetDeviceOverride(string? device)
    {
        lock (_gate)
        {
            // A blank value clears the override; the running worker is killed at once so the new
            // device takes effect on the next start.
            _deviceOverride = string.IsNullOrWhiteSpace(device) ? null : device.Trim().ToLowerInvariant();
            KillUnlocked();
        }
    }

    /// <summary>发送一条请求并等待 id 严格匹配的响应。不持有外部锁。</summary>
    public Task<WorkerWireResponse> SendAsync(string op, string? imagePath = null, bool structure = false, CancellationToken cancellationToken = default, TimeSpan? timeout = null)
    {
        // 默认响应超时 5 分钟；通道异常时重启 Worker 并重试一次。
        cancellationToken.ThrowIfCancellationRequested();
        var wait = timeout ?? TimeSpan.FromMinutes(5);
        // The exchange blocks synchronously inside the lock, so it runs on a pool thread; an
        // already-cancelled token means the delegate never runs.
        return Task.Run(() =>
        {
            WorkerWireResponse? lastFailure = null;
            // At most two attempts, and a retry happens only for a failed response with
            // channelBroken set. A worker reply with ok=false is returned at once; a timeout on
            // attempt 1 retries, and a timeout on attempt 2 is returned.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var resp = SendOnceUnlocked(op, imagePath, structure, wait, cancellationToken, out var channelBroken);
                    if (resp.Ok || !channelBroken || attempt == 2)
                        return resp;
                    lastFailure = resp;
                    _logger.LogWarning("Worker 通道异常，重启后重试 ({Attempt}/2) op={Op}: {Err}", attempt, op, resp.Error);
                    // SendOnceUnlocked has already killed the worker under the lock, so the retry
                    // starts a new one.
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception becomes a failed response, and the worker is killed so
                    // the second attempt starts a fresh one.
                    _logger.LogError(ex, "Worker SendAsync 未预期异常 op={Op}", op);
                    lastFailure = new WorkerWireResponse { Ok = false, Error = ex.Message };
                    lock (_gate)
                        KillUnlocked();
                    if (attempt == 2)
                        return lastFailure;
                }
            }

            // Only reached if the loop ends without returning.
            return lastFailure ?? Fail("文档识别 Worker 通信失败");
        }, cancellationToken);
    }

    /// <summary>单次请求/响应（持锁）。channelBroken=true 表示通道已不可用、可安全重建后重试。</summary>
    private WorkerWireResponse SendOnceUnlocked(string op, string? imagePath, bool structure, TimeSpan wait, CancellationToken cancellationToken, out bool channelBroken)
    {
        channelBroken = false;
        lock (_gate)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                EnsureProcessUnlocked();

                // The id is taken inside the lock, so concurrent callers get distinct ids in send
                // order.
                var id = _nextId++;
                var requestLine = JsonSerializer.Serialize(new WorkerWireRequest
                {
                    Id = id,
                    Op = op,
                    ImagePath = imagePath,
                    Structure = structure,
                }, JsonOpts);

                try
                {
                    _stdin!.WriteLine(requestLine);
                    _stdin.Flush();
                }
                catch (Exception ex)
                {
                    channelBroken = true; // Worker stdin 管道坏了
                    KillUnlocked();
                    return Fail("无法写入文档识别 Worker：" + ex.Message);
                }

                // The deadline starts after the write, so time spent starting the worker does not
                // count against the wait.
                var deadline = DateTime.UtcNow + wait;
                var malformedLines = 0;
                // Kept across iterations so a pending ReadLineAsync is reused rather than
                // abandoned when a poll slice expires.
                Task<string?>? readTask = null;
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Checked on every slice, so a crashed worker is noticed within about 250 ms
                    // even while a read is pending.
                    if (_process!.HasExited)
                    {
                        var code = _process.ExitCode;
                        channelBroken = true;
                        KillUnlocked();
                        return Fail($"文档识别 Worker 异常退出 (exit={code})");
                    }

                    if (DateTime.UtcNow > deadline)
                    {
                        channelBroken = true; // 下一条请求必然会读到这条 op 的迟到响应
                        KillUnlocked();
                        return Fail("文档识别 Worker 响应超时");
                    }

                    string? line;
                    try
                    {
                        // 跨 loop：同一次 ReadLine 可能跨多轮轮询；截止时间内每轮仍最多等 250ms
                        readTask ??= _stdout!.ReadLineAsync();
                        var remaining = deadline - DateTime.UtcNow;
                        // With 600 ms left the slice is 250 ms, with 100 ms left it is 100 ms, and
                        // past the deadline it is 0, after which the next iteration takes the
                        // timeout branch.
                        var slice = remaining > TimeSpan.FromMilliseconds(250) ? TimeSpan.FromMilliseconds(250) : remaining;
                        if (slice < TimeSpan.Zero)
                            slice = TimeSpan.Zero;
                        // If the delay wins, the loop checks cancellation, exit and deadline again
                        // and then waits on the same read task.
                        var completed = Task.WhenAny(readTask, Task.Delay(slice)).GetAwaiter().GetResult();
                        if (!ReferenceEquals(completed, readTask))
                            continue;
                        line = readTask.GetAwaiter().GetResult();
                        readTask = null;
                    }
                    catch (Exception ex)
                    {
                        channelBroken = true;
                        KillUnlocked();
                        return Fail("读取文档识别 Worker 失败：" + ex.Message);
                    }

                    // Null means stdout reached end of stream.
                    if (line == null)
                    {
                        channelBroken = true;
                        KillUnlocked();
                        return Fail("文档识别 Worker 已关闭输出（可能原生崩溃）");
                    }

                    line = StripBom(line);
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // The prefix match is ordinal and case-sensitive.
                    if (!line.StartsWith(ProtocolPrefix, StringComparison.Ordinal))
                    {
                        // 非协议行（如原生日志）跳过；超过上限视为通道损坏。
                        malformedLines++;
                        // Logs the first five and every hundredth line to bound log volume; the
                        // count is per request, and the 2001st non-protocol line gives up on the
                        // channel.
                        if (malformedLines <= 5 || malformedLines % 100 == 0)
                            _logger.LogWarning("忽略 Worker 非协议 stdout ({Count}): {Line}", malformedLines, Truncate(line, 160));
                        if (malformedLines <= 2000)
                            continue;
                        channelBroken = true;
                        KillUnlocked();
                        return Fail("Worker stdout 被原生日志严重污染");
                    }

                    // The BOM is stripped again from the JSON after the prefix.
                    var json = StripBom(line[ProtocolPrefix.Length..]);
                    WorkerWireResponse? resp;
                    try
                    {
                        // Invalid JSON after the prefix is skipped without counting as a
                        // non-protocol line and without breaking the channel.
                        resp = JsonSerializer.Deserialize<WorkerWireResponse>(json, JsonOpts);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Worker 协议行 JSON 无效，已跳过: {Line}", Truncate(json, 200));
                        continue;
                    }

                    if (resp == null)
                        continue;
                    // A reply carrying another non-zero id is dropped and reading continues:
                    // waiting for 7 and getting 6 skips that line.
                    if (resp.Id != 0 && resp.Id != id)
                    {
                        _logger.LogWarning("忽略 Worker 响应 id 不匹配: got={Got} want={Want}", resp.Id, id);
                        continue;
                    }

                    // Returned as-is even when Ok is false; channelBroken stays false, so
                    // SendAsync does not retry.
                    return resp;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // This also catches ObjectDisposedException after Dispose and
                // FileNotFoundException when the executable is missing; both become failed
                // responses marked broken, so SendAsync tries once more and then returns the
                // failure instead of throwing.
                channelBroken = true;
                try
                {
                    KillUnlocked();
                }
                catch
                {
                }

                return Fail(ex.Message);
            }
        }
    }

    private static WorkerWireResponse Fail(string message) => new()
    {
        Ok = false,
        Error = message,
    };

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            KillUnlocked();
        }
    }

    /// <summary>
    /// Truncate("abcdef", 4) gives "abcd…".
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    private static string StripBom(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;
        // Only one leading U+FEFF is removed.
        return s[0] == '\uFEFF' ? s[1..] : s;
    }

    private void EnsureProcessUnlocked()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DocumentVisionWorkerClient));

        // A running process with both wrappers present is reused as is.
        if (_process is { HasExited: false } && _stdin != null && _stdout != null)
            return;

        // Clears leftovers such as an exited process before a new one is started.
        KillUnlocked();

        var exe = WorkerExePath;
        if (!File.Exists(exe))
            throw new FileNotFoundException("未找到文档识别 Worker。请确认已编译并复制 Sydario.DocumentVision.Worker 到输出目录 document-vision-worker/。", exe);

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = "--serve",
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Utf8NoBom,
            StandardInputEncoding = Utf8NoBom,
        };

        // The override wins over the environment; auto and fallback map to blas here, so the
        // worker never receives either of those values.
        var device = _deviceOverride ?? DocumentVisionPaths.ResolvePaddleDevicePreference();
        if (device is "auto" or "fallback")
            device = "blas";
        // These entries start from a copy of this process's environment and affect only the child.
        psi.Environment["SYDARIO_PADDLE_DEVICE"] = device;

        // 关闭 PIR，使用 legacy executor。
        psi.Environment["FLAGS_enable_pir_api"] = "0";
        psi.Environment["FLAGS_enable_pir_in_executor"] = "0";

        _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        if (!_process.Start())
            throw new InvalidOperationException("无法启动文档识别 Worker");

        // leaveOpen means disposing the wrapper does not close the underlying pipe stream.
        _stdin = new StreamWriter(_process.StandardInput.BaseStream, Utf8NoBom, 4096, leaveOpen: true)
        {
            AutoFlush = true,
            NewLine = "\n", // 协议行以 \n 结束
        };
        // BOM detection lets a BOM at the very start of the stream be consumed; StripBom handles
        // any that appear later.
        _stdout = new StreamReader(_process.StandardOutput.BaseStream, Utf8NoBom, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);

        // 排空 stderr，避免 Worker 原生库写满错误管道卡死（同时便于排错）
        var proc = _process;
        // Captures proc rather than _process so the drain keeps reading its own process even after
        // the field is replaced or cleared.
        _ = Task.Run(async () =>
        {
            try
            {
                while (proc is { HasExited: false })
                {
                    var line = await proc.StandardError.ReadLineAsync().ConfigureAwait(false);
                    if (line == null)
                        break;
                    if (!string.IsNullOrWhiteSpace(line))
                        _logger.LogDebug("DV-Worker: {Line}", line);
                }
            }
            catch
            {
                // 进程已退出/被 Kill，stderr 随之关闭
            }
        });

        _logger.LogInformation("文档识别 Worker 已启动: {Exe} device={Device}", exe, device);
    }

    /// <summary>
    /// Must run with _gate held. It closes stdin, then stdout, kills the whole process tree, waits
    /// up to 3 s and disposes the process; each step swallows its exceptions, so it can run from
    /// any failure path, repeatedly, or when nothing was started.
    /// </summary>
    private void KillUnlocked()
    {
        try
        {
            _stdin?.Dispose();
        }
        catch
        {
        }

        _stdin = null;

        try
        {
            _stdout?.Dispose();
        }
        catch
        {
        }

        _stdout = null;

        if (_process != null)
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                    // The wait is bounded to 3000 ms and its result is ignored.
                    _process.WaitForExit(3000);
                }
            }
            catch
            {
            }

            try
            {
                _process.Dispose();
            }
            catch
            {
            }

            _process = null;
        }
    }
}

/// <summary>客户端↔Worker 线协议 DTO（stdout 行前缀 <see cref="DocumentVisionWorkerClient.ProtocolPrefix"/> + JSON）。</summary>
internal sealed class WorkerWireRequest
{
    /// <summary>
    /// Property names are fixed in lowercase camel form to match the worker's JSON.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("op")]
    public string Op { get; set; } = "";

    [JsonPropertyName("imagePath")]
    public string? ImagePath { get; set; }

    [JsonPropertyName("structure")]
    public bool Structure { get; set; }
}

/// <summary>Worker 响应。Id==0 匹配任何待定请求。</summary>
public sealed class WorkerWireResponse
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("engineId")]
    public string? EngineId { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    /// <summary>
    /// Defaults to 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("meanConfidence")]
    public double MeanConfidence { get; set; }

    [JsonPropertyName("blocks")]
    public List<WorkerWireBlock>? Blocks { get; set; }

    [JsonPropertyName("tableHtmlTags")]
    public List<string>? TableHtmlTags { get; set; }

    [JsonPropertyName("tableHasBoxes")]
    public bool TableHasBoxes { get; set; }

    [JsonPropertyName("imageWidth")]
    public int ImageWidth { get; set; }

    [JsonPropertyName("imageHeight")]
    public int ImageHeight { get; set; }
}

public sealed class WorkerWireBlock
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <summary>
    /// Defaults to an empty array when the key is absent.
    /// </summary>
    [JsonPropertyName("bbox")]
    public float[] Bbox { get; set; } = Array.Empty<float>();
}
