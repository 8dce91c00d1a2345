/*
 * Runs OCR by sending commands to a separate worker process through the shared
 * DocumentVisionWorkerClient. EnsureInitializedAsync walks DeviceProbeOrder, pinging and then
 * initializing the worker on each device until one succeeds, and records either readiness or the
 * last error. RecognizeAsync calls it first. It then holds the compute gate while it writes the
 * image to a temporary PNG, sends "ocr" with that path and maps the reply. A semaphore stops probe
 * runs from overlapping.
 */
using System.Linq;
using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.Abstractions.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Sydario.DocumentVision.Engines;

/// <summary>经 Worker IPC 调用 PPOCRv5 ONNX（主进程零 ONNX 原生依赖）。</summary>
public sealed class OutOfProcessOcrEngine : ITextExtractionEngine
{
    private readonly DocumentVisionWorkerClient _client;
    private readonly IDocumentVisionComputeGate _gate;
    private readonly ILogger<OutOfProcessOcrEngine> _logger;
    /// <summary>
    /// Guards writes of _ready and _initError. _initLock, by contrast, serializes whole probe runs.
    /// </summary>
    private readonly object _lock = new();
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private bool _ready;
    private string? _initError;

    public OutOfProcessOcrEngine(
        DocumentVisionWorkerClient client,
        IDocumentVisionComputeGate gate,
        ILogger<OutOfProcessOcrEngine>? logger = null)
    {
        _client = client;
        _gate = gate;
        _logger = logger ?? NullLogger<OutOfProcessOcrEngine>.Instance;
    }

    public string EngineId => "sdcb-paddleocr-chinese-v5-oop";
    public bool IsAvailable => _ready;

    /// <summary>最近一次 Worker 初始化失败原因（未就绪时可读）。</summary>
    public string? LastError => _initError;

    /// <summary>
    /// 预热 OCR 引擎（加载 ONNX 模型）。纯识图模式必须调用——否则模型直到首次扫描才加载（首单要等几十秒）。
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_lock)
        {
            // Fast path: once a device has initialized, later calls skip the semaphore.
            if (_ready) return;
        }

        // Only one probe drives the shared worker at a time; later callers re-check readiness.
        await _initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        lock (_lock)
        {
            // Checks again after waiting, because a probe that held the semaphore may have just
            // succeeded.
            if (_ready) return;
        }

        // A missing worker executable is thrown, not recorded. It therefore escapes RecognizeAsync
        // as an exception instead of becoming an error result.
        if (!_client.WorkerExeExists)
        {
            throw new FileNotFoundException("文档识别 Worker 可执行文件缺失", _client.WorkerExePath);
        }

        Exception? lastError = null;
        foreach (var device in DocumentVisionPaths.DeviceProbeOrder)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                _logger.LogInformation("文档识别 OCR 尝试设备: {Device}", device);
                // The override is set on the same client instance that the structure engine holds.
                _client.SetDeviceOverride(device);
                // 先 ping 确认 Worker 进程就绪
                var pong = await _client.SendAsync(
                    "ping", null, cancellationToken: cancellationToken,
                    timeout: TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                if (!pong.Ok) throw new InvalidOperationException(pong.Error ?? "Worker ping 失败");

                // Sent only after a successful ping. Init gets three minutes, against thirty
                // seconds for ping.
                var resp = await _client.SendAsync(
                    "init", null, cancellationToken: cancellationToken,
                    timeout: TimeSpan.FromMinutes(3)).ConfigureAwait(false);
                if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "Worker OCR 初始化失败");

                lock (_lock)
                {
                    _ready = true;
                    _initError = null;
                }

                _logger.LogInformation(
                    "文档识别 OCR Worker 已就绪: {Engine} device={Device} detail={Detail}",
                    EngineId, device, resp.EngineId);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                _logger.LogWarning(ex, "文档识别 OCR 设备 {Device} 失败，尝试下一后端", device);
                // 重置 Worker，避免上一设备的失败状态影响下一设备。
                try { _client.Reset(); } catch { }
            }
        }

        // Reached only when every device failed. The method still returns normally, and because
        // _ready stays false, the next call runs the whole probe again. With an empty probe order,
        // lastError is null and the fallback message is stored.
        lock (_lock)
        {
            _ready = false;
            _initError = lastError?.Message ?? "OCR Worker 初始化失败";
        }

        try { _client.Reset(); } catch { }
        _logger.LogError(lastError, "文档识别 OCR Worker 所有后端均失败");
        }
        finally
        {
            _initLock.Release();
        }
    }

    public async Task<OcrEngineResult> RecognizeAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // Not being ready means every probe failed, and the failure is returned as an error
        // result, not thrown.
        if (!_ready)
        {
            return new OcrEngineResult
            {
                Text = "",
                MeanConfidence = 0,
                EngineId = EngineId,
                Blocks = new List<OcrBlock>(),
                Error = _initError ?? "OCR Worker 未就绪",
            };
        }

        // The gate is held until the method returns, so the temp-file write and the worker
        // round-trip are serialized with other gated work. Initialization above runs outside the
        // gate.
        using var _ = await _gate.AcquireAsync(cancellationToken).ConfigureAwait(false);

        // The name is sydario-dv- followed by 32 hex digits and .png, so concurrent calls get
        // distinct files.
        var tmp = SydarioTempPaths.NewFile("document-vision", "sydario-dv-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            await File.WriteAllBytesAsync(tmp, imageBytes, cancellationToken).ConfigureAwait(false);
            var resp = await _client.SendAsync("ocr", tmp, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!resp.Ok)
            {
                return new OcrEngineResult
                {
                    Text = "",
                    MeanConfidence = 0,
                    EngineId = EngineId,
                    Blocks = new List<OcrBlock>(),
                    Error = resp.Error ?? "OCR 失败",
                };
            }

            return new OcrEngineResult
            {
                Text = resp.Text ?? "",
                MeanConfidence = resp.MeanConfidence,
                EngineId = EngineId,
                Blocks = (resp.Blocks ?? new List<WorkerWireBlock>()).Select(b => new OcrBlock
                {
                    Text = b.Text,
                    Confidence = b.Confidence,
                    Bbox = b.Bbox ?? Array.Empty<float>(),
                }).ToList(),
            };
        }
        finally
        {
            // Delete errors are swallowed so that cleanup cannot replace the OCR result or an
            // exception already in flight.
            try { File.Delete(tmp); } catch { }
        }
    }
}
