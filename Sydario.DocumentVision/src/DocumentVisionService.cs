/*
 * Runs text extraction jobs for PDF and image files and stores each job and its page results
 * through the repository. CreateJobAsync checks the file, hashes it and inserts a Queued row.
 * EnqueueAsync passes the job to a background loop, while ExtractDocumentTextAsync processes it
 * inline and joins the page text. ProcessJobAsync marks the job Running and handles each page:
 * text layer, or rasterize and OCR, then an optional structure pass, using a page cache keyed by
 * content hash, page index and engine ids. It then runs the vision step and stores Succeeded,
 * Cancelled or Failed; the queue, per-job cancellation sources and worker flag are shared under
 * _workerLock.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Collections.Immutable;
using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.Abstractions.Models;
using Sydario.DocumentVision.Engines;
using Sydario.DocumentVision.Jobs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Sydario.DocumentVision;

public sealed class DocumentVisionService : IDocumentVisionService
{
    private readonly DocumentVisionRepository _repo;
    private readonly IPdfTextLayerExtractor _pdfText;
    private readonly IPageRasterizer _rasterizer;
    private readonly ITextExtractionEngine _ocr;
    private readonly IStructureExtractionEngine _structure;
    private readonly IVisionUnderstandingEngine _vision;
    private readonly ILogger<DocumentVisionService> _logger;

    /// <summary>
    /// Extensions handled as one-page images, matched case-insensitively so ".PNG" counts; any
    /// other extension except ".pdf" is rejected when a job is created.
    /// </summary>
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".webp" };

    /// <summary>
    /// Taken before every read or write of _queue, _jobCts and _workerRunning, both by the enqueue
    /// and cancel paths and by the background loop.
    /// </summary>
    private readonly object _workerLock = new();
    private readonly Queue<Guid> _queue = new();
    /// <summary>
    /// One linked cancellation source per queued job: CancelAsync signals it and the background
    /// loop passes its token to ProcessJobAsync. Inline jobs get no entry.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _jobCts = new();
    /// <summary>
    /// True while a background loop exists; EnsureWorker sets it under the lock and the loop clears
    /// it when it finds the queue empty.
    /// </summary>
    private bool _workerRunning;
    /// <summary>
    /// Set only after EnsureSchemaAsync returns, so a failed schema attempt is tried again on the
    /// next call.
    /// </summary>
    private bool _schemaReady;

    public DocumentVisionService(
        DocumentVisionRepository repo,
        IPdfTextLayerExtractor pdfText,
        IPageRasterizer rasterizer,
        ITextExtractionEngine ocr,
        IStructureExtractionEngine structure,
        IVisionUnderstandingEngine vision,
        ILogger<DocumentVisionService>? logger = null)
    {
        _repo = repo;
        _pdfText = pdfText;
        _rasterizer = rasterizer;
        _ocr = ocr;
        _structure = structure;
        _vision = vision;
        // The null logger keeps the LogError calls valid when no logger is supplied.
        _logger = logger ?? NullLogger<DocumentVisionService>.Instance;
    }

    public async Task EnsureReadyAsync(CancellationToken cancellationToken = default)
    {
        if (_schemaReady) return;
        await _repo.EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        _schemaReady = true;
    }

    public async Task<DocumentVisionSelfCheckResult> SelfCheckAsync(
        CancellationToken cancellationToken = default,
        bool probeEngine = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var details = new List<string>();
        var modelsPath = DocumentVisionPaths.ResolveModelsRoot();
        // The models directory counts as ready only if it exists and holds at least one file or
        // folder.
        var modelsReady = Directory.Exists(modelsPath) &&
                          Directory.EnumerateFileSystemEntries(modelsPath).Any();
        details.Add(modelsReady
            ? $"模型目录可用: {modelsPath}"
            : $"模型目录为空（将使用 NuGet LocalFullModels 内嵌模型）: {modelsPath}");

        var (runtimeOk, runtimeDetails) = ProbeNativeRuntimes();
        details.AddRange(runtimeDetails);

        // Light path: no schema or engine initialization runs, so Ok depends only on the worker
        // file probe, and both engine flags are reported false because they were not tried.
        if (!probeEngine)
        {
            details.Add("启动轻量自检：仅检查 Worker 文件，未启动 OCR 进程");
            details.Add(_vision.IsAvailable ? "Vision 引擎可用" : "Vision 引擎为 Null（O0 预期）");
            var minimalOk = runtimeOk;
            // ModelsReady is also true when the worker probe passed, since that probe includes the
            // OCR model DLL check.
            return new DocumentVisionSelfCheckResult
            {
                Ok = minimalOk,
                ModelsReady = modelsReady || minimalOk,
                OcrEngineCreatable = false,
                StructureEngineCreatable = false,
                ModelsPath = modelsPath,
                Message = minimalOk
                    ? "文档识别 Worker 就位（OCR 在独立进程，首次识别时加载）"
                    : "文档识别 Worker 缺失：请编译并复制 Sydario.DocumentVision.Worker",
                Details = details
            };
        }

        // A schema failure is only written to details and does not change Ok.
        try
        {
            await EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
            details.Add("PG schema 已就绪");
        }
        catch (Exception ex)
        {
            details.Add($"PG schema 跳过/失败: {ex.Message}");
        }

        var ocrOk = false;
        var structureOk = false;
        // OCR and structure initialization sit in separate try blocks, so an OCR failure still
        // lets the structure engine be probed; each exception becomes a detail line.
        try
        {
            await _ocr.EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            ocrOk = _ocr.IsAvailable;
            details.Add(ocrOk ? $"OCR 引擎可创建: {_ocr.EngineId}" : "OCR 引擎不可用");
        }
        catch (Exception ex)
        {
            details.Add($"OCR 初始化失败: {ex.Message}");
        }

        try
        {
            await _structure.EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            structureOk = _structure.IsAvailable;
            details.Add(structureOk
                ? $"Structure 引擎可创建: {_structure.EngineId}"
                : "Structure 引擎不可用（将降级）");
        }
        catch (Exception ex)
        {
            details.Add($"Structure 初始化失败: {ex.Message}");
        }

        details.Add(_vision.IsAvailable ? "Vision 引擎可用" : "Vision 引擎为 Null（O0 预期）");

        // Only OCR availability and the worker files decide the overall result; an unavailable
        // structure engine just degrades it.
        var overall = ocrOk && runtimeOk;
        return new DocumentVisionSelfCheckResult
        {
            Ok = overall,
            ModelsReady = modelsReady || ocrOk,
            OcrEngineCreatable = ocrOk,
            StructureEngineCreatable = structureOk,
            ModelsPath = modelsPath,
            Message = overall ? "可正常使用文档与图片文字识别" : "文字识别暂时不可用",
            Details = details
        };
    }

    /// <summary>
    /// Ok requires the worker executable, the native inference library and the OCR model DLL. A
    /// missing executable returns at once, before the other two are checked.
    /// </summary>
    private static (bool ok, List<string> details) ProbeNativeRuntimes()
    {
        var details = new List<string>();
        var workerExe = DocumentVisionPaths.ResolveWorkerExePath();
        var workerDir = DocumentVisionPaths.ResolveWorkerDirectory();
        if (!File.Exists(workerExe))
        {
            details.Add("缺少 Sydario.DocumentVision.Worker.exe（应位于 document-vision-worker/）");
            details.Add($"期望路径: {workerExe}");
            return (false, details);
        }

        details.Add($"Worker: {workerExe}");
        // The native library is accepted next to the executable or under runtimes/win-x64/native;
        // FirstOrDefault takes the first path that exists, so the worker directory wins.
        var nativeDir = Path.Combine(workerDir, "runtimes", "win-x64", "native");
        var paddle = new[]
        {
            Path.Combine(workerDir, "paddle_inference_c.dll"),
            Path.Combine(nativeDir, "paddle_inference_c.dll")
        }.FirstOrDefault(File.Exists);
        if (paddle is not null)
            details.Add($"paddle_inference_c.dll: {paddle}");
        else
            details.Add("Worker 目录缺少 paddle_inference_c.dll（请还原 Worker 项目 NuGet runtime）");

        var models = DocumentVisionPaths.HasOcrModelDll(workerDir);
        if (models)
            details.Add("OCR 模型 DLL 已就绪");
        else
            details.Add("缺少 Sdcb.PaddleOCR.Models.LocalV*.dll（请从 CDN 拉取 document-vision-runtime）");

        details.Add("OCR 在独立 Worker 进程运行；原生崩溃不会拖垮主程序");
        return (paddle is not null && models, details);
    }

    /// <summary>
    /// Returns the job id once the row is inserted and queued, before any page is processed.
    /// </summary>
    public Task<Guid> EnqueueAsync(
        DocumentVisionEnqueueRequest request,
        CancellationToken cancellationToken = default)
        => CreateJobAsync(request, enqueueWorker: true, cancellationToken);

    /// <summary>
    /// Shared by both entry points; with enqueueWorker false the row is left for the caller to
    /// process inline. It throws FileNotFoundException for a blank or missing path and
    /// NotSupportedException for an unknown extension.
    /// </summary>
    private async Task<Guid> CreateJobAsync(
        DocumentVisionEnqueueRequest request,
        bool enqueueWorker,
        CancellationToken cancellationToken)
    {
        await EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(request.FilePath) || !File.Exists(request.FilePath))
            throw new FileNotFoundException("文件不存在", request.FilePath);

        var ext = Path.GetExtension(request.FilePath);
        // Example: "scan.TIFF" gives Image, "a.PDF" gives Pdf, and "a.docx" or a name with no
        // extension gives null and the exception below.
        var kind = ImageExt.Contains(ext) ? DocumentSourceKind.Image :
            ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? DocumentSourceKind.Pdf : (DocumentSourceKind?)null;
        if (kind is null)
            throw new NotSupportedException($"不支持的文件类型: {ext}");

        // The content hash is part of the page cache key, so the same file content reuses page
        // results across jobs.
        var hash = await DocumentVisionRepository.HashFileAsync(request.FilePath, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // Dpi values of zero or less become 300. An explicit Pages list is stored as a JSON array;
        // otherwise MaxPages is stored as {"max":N}, so when both are set MaxPages is dropped.
        // Later code tells the two forms apart by a leading "[" or a "max" key.
        var job = new DocumentVisionJob
        {
            Id = Guid.NewGuid(),
            Status = DocumentVisionJobStatus.Queued,
            SourceKind = kind.Value,
            Filename = Path.GetFileName(request.FilePath),
            SourcePath = request.FilePath,
            ContentSha256 = hash,
            UserId = request.UserId,
            Progress = 0,
            ProgressMessage = enqueueWorker ? "已入队" : "待处理",
            AllowOcr = request.AllowOcr,
            EnableStructure = request.EnableStructure,
            AutoVisionOnFigures = request.AutoVisionOnFigures,
            Dpi = request.Dpi <= 0 ? 300 : request.Dpi,
            PagesFilterJson = request.Pages is not null
                ? JsonSerializer.Serialize(request.Pages)
                : (request.MaxPages.HasValue ? JsonSerializer.Serialize(new { max = request.MaxPages }) : null),
            CreatedAt = now,
            UpdatedAt = now
        };
        // The row is inserted before the id is queued, so the worker's GetJobAsync always finds
        // it.
        await _repo.InsertJobAsync(job).ConfigureAwait(false);
        if (enqueueWorker)
        {
            // Queueing, registering the source and starting the worker share one lock, so the loop
            // cannot see an empty queue and exit between the enqueue and EnsureWorker.
            lock (_workerLock)
            {
                _queue.Enqueue(job.Id);
                // Linked to the enqueue call's token, so cancelling that token also cancels the
                // background processing.
                _jobCts[job.Id] = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                EnsureWorker();
            }
        }
        return job.Id;
    }

    public Task<DocumentVisionJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken = default)
        => _repo.GetJobAsync(jobId);

    public async Task<IReadOnlyList<DocumentVisionJob>> ListRecentJobsAsync(
        int limit = 30,
        CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        return await _repo.ListRecentAsync(limit).ConfigureAwait(false);
    }

    /// <summary>
    /// The in-memory source is signalled first, so a running job stops at its next cancellation
    /// check; then the row is marked Cancelled. Returns false for an unknown job or one already
    /// Succeeded, Failed or Cancelled.
    /// </summary>
    public async Task<bool> CancelAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        lock (_workerLock)
        {
            if (_jobCts.TryGetValue(jobId, out var cts))
                cts.Cancel();
        }
        var job = await _repo.GetJobAsync(jobId).ConfigureAwait(false);
        if (job == null) return false;
        if (job.Status is DocumentVisionJobStatus.Succeeded or DocumentVisionJobStatus.Failed or DocumentVisionJobStatus.Cancelled)
            return false;
        job.Status = DocumentVisionJobStatus.Cancelled;
        job.ProgressMessage = "已取消";
        job.UpdatedAt = DateTimeOffset.UtcNow;
        await _repo.UpdateJobAsync(job).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Creates the job without queueing it, processes it on the caller's flow, then rereads the
    /// row. Because ProcessJobAsync rethrows cancellation, a cancelled extraction surfaces as
    /// OperationCanceledException rather than as a result.
    /// </summary>
    public async Task<DocumentTextExtractionResult> ExtractDocumentTextAsync(
        string filePath,
        DocumentExtractOptions? options = null,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null)
    {
        options ??= new DocumentExtractOptions();
        progress?.Report("创建识别任务…");
        var jobId = await CreateJobAsync(new DocumentVisionEnqueueRequest
        {
            FilePath = filePath,
            AllowOcr = options.AllowOcr,
            EnableStructure = options.EnableStructure,
            MaxPages = options.MaxPages,
            Pages = options.Pages,
            Dpi = options.Dpi,
            AutoVisionOnFigures = options.AutoVisionOnFigures
        }, enqueueWorker: false, cancellationToken).ConfigureAwait(false);

        await ProcessJobAsync(jobId, cancellationToken, progress).ConfigureAwait(false);

        var job = await _repo.GetJobAsync(jobId).ConfigureAwait(false);
        if (job == null)
            return new DocumentTextExtractionResult { Success = false, Error = "任务丢失", JobId = jobId };
        // A Failed job reports its error message; a job with no message reports its status name.
        if (job.Status != DocumentVisionJobStatus.Succeeded)
        {
            return new DocumentTextExtractionResult
            {
                Success = false,
                Error = job.ErrorMessage ?? job.Status.ToString(),
                JobId = jobId,
                Pages = job.Pages,
                EngineOcr = job.EngineOcr,
                EngineStructure = job.EngineStructure
            };
        }

        // For each page in index order: a header line with the index and extraction mode, the page
        // text, then every non-blank table markdown after a blank line. The whole is trimmed.
        var sb = new System.Text.StringBuilder();
        foreach (var page in job.Pages.OrderBy(x => x.PageIndex))
        {
            sb.AppendLine($"----- 第 {page.PageIndex} 页 ({page.ExtractionMode}) -----");
            sb.AppendLine(page.Text);
            // A null Structure makes the comparison false, so pages without structure add no
            // tables.
            if (page.Structure?.Tables.Count > 0)
            {
                foreach (var t in page.Structure.Tables)
                {
                    if (!string.IsNullOrWhiteSpace(t.Markdown))
                    {
                        sb.AppendLine();
                        sb.AppendLine(t.Markdown);
                    }
                }
            }
            sb.AppendLine();
        }

        return new DocumentTextExtractionResult
        {
            Success = true,
            JobId = jobId,
            FullText = sb.ToString().Trim(),
            Pages = job.Pages,
            EngineOcr = job.EngineOcr,
            EngineStructure = job.EngineStructure
        };
    }

    /// <summary>
    /// Always called under _workerLock, so checking and setting the flag cannot race with the loop.
    /// The loop takes one job at a time and clears the flag under the lock when the queue is empty,
    /// so the next enqueue starts a new loop.
    /// </summary>
    private void EnsureWorker()
    {
        if (_workerRunning) return;
        _workerRunning = true;
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    Guid id;
                    lock (_workerLock)
                    {
                        if (_queue.Count == 0)
                        {
                            _workerRunning = false;
                            return;
                        }
                        id = _queue.Dequeue();
                    }

                    try
                    {
                        CancellationToken token;
                        lock (_workerLock)
                        {
                            // A job without a registered source runs with CancellationToken.None.
                            token = _jobCts.TryGetValue(id, out var cts) ? cts.Token : CancellationToken.None;
                        }

                        var job = await _repo.GetJobAsync(id).ConfigureAwait(false);
                        // Skips missing rows and jobs already Succeeded or Cancelled, so a job
                        // cancelled before dequeue never starts; Queued and Failed jobs are
                        // processed.
                        if (job == null || job.Status is DocumentVisionJobStatus.Succeeded or DocumentVisionJobStatus.Cancelled)
                            continue;
                        if (job.Status == DocumentVisionJobStatus.Running)
                            continue;
                        await ProcessJobAsync(id, token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "后台 Job 失败 {JobId}", id);
                    }
                }
            }
            finally
            {
                // Clears the flag on every exit from the loop, so a later enqueue can start a new
                // one.
                lock (_workerLock)
                {
                    _workerRunning = false;
                }
            }
        });
    }

    /// <summary>
    /// Returns at once for a missing, Succeeded or Cancelled job. Otherwise it saves Running with
    /// the engine ids, processes the pages, runs the vision step, and stores the outcome:
    /// Succeeded, or Cancelled with the exception rethrown, or Failed with the exception swallowed.
    /// </summary>
    private async Task ProcessJobAsync(Guid jobId, CancellationToken ct, IProgress<string>? progress = null)
    {
        var job = await _repo.GetJobAsync(jobId).ConfigureAwait(false);
        if (job == null) return;
        if (job.Status is DocumentVisionJobStatus.Succeeded or DocumentVisionJobStatus.Cancelled)
            return;
        if (job.Status == DocumentVisionJobStatus.Succeeded && job.Pages.Count > 0)
            return;

        var swAll = Stopwatch.StartNew();
        job.Status = DocumentVisionJobStatus.Running;
        job.ProgressMessage = "处理中";
        job.EngineOcr = _ocr.EngineId;
        job.EngineStructure = job.EnableStructure ? _structure.EngineId : null;
        job.EngineVision = null;
        await _repo.UpdateJobAsync(job).ConfigureAwait(false);

        try
        {
            if (string.IsNullOrWhiteSpace(job.SourcePath) || !File.Exists(job.SourcePath))
                throw new FileNotFoundException("源文件不存在", job.SourcePath);

            // Returns an explicit page list, or null meaning all pages; a "max" limit is applied
            // further down.
            IReadOnlyList<int>? pageIndexes = ResolvePageIndexes(job);
            // Engine ids, or "none" when a step is off, are part of the cache key, so results made
            // with different settings are not mixed.
            var structureVer = job.EnableStructure ? _structure.EngineId : "none";
            var ocrVer = job.AllowOcr ? _ocr.EngineId : "none";

            if (job.SourceKind == DocumentSourceKind.Image)
            {
                // An image is always one page with index 1, and its progress goes straight from 0
                // to 1.
                job.PageCount = 1;
                var bytes = File.ReadAllBytes(job.SourcePath);
                var page = await ProcessImagePageAsync(job, 1, bytes, ocrVer, structureVer, ct, progress).ConfigureAwait(false);
                await _repo.UpsertPageAsync(page).ConfigureAwait(false);
                job.Progress = 1;
            }
            else
            {
                // Text layers are read for every page before filtering; total is the PDF page
                // count.
                var textLayers = await _pdfText.ExtractAsync(job.SourcePath, ct).ConfigureAwait(false);
                var total = textLayers.Count;
                // Example: with total 10 and Pages [0,3,12,3], the list becomes [3,3], keeping
                // duplicates; with no list it becomes 1 through 10.
                if (pageIndexes is null)
                    pageIndexes = Enumerable.Range(1, total).ToList();
                else
                    pageIndexes = pageIndexes.Where(i => i >= 1 && i <= total).ToList();

                // The limit applies after range filtering: with total 10 and {"max":3}, pages 1 to
                // 3 are kept. A value that is not a positive integer, or malformed JSON, leaves
                // the list unchanged.
                if (job.PagesFilterJson is not null && job.PagesFilterJson.Contains("\"max\""))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(job.PagesFilterJson);
                        if (doc.RootElement.TryGetProperty("max", out var el) && el.TryGetInt32(out var max) && max > 0)
                            pageIndexes = pageIndexes.Take(max).ToList();
                    }
                    catch { }
                }

                // Saved before the loop so readers see the filtered page count as the denominator.
                job.PageCount = pageIndexes.Count;
                await _repo.UpdateJobAsync(job).ConfigureAwait(false);

                var done = 0;
                foreach (var pageIndex in pageIndexes)
                {
                    // Cancellation is checked between pages; within a page the token goes to the
                    // rasterizer and engines.
                    ct.ThrowIfCancellationRequested();
                    // First throws if no text layer has this index, which fails the job.
                    var layer = textLayers.First(t => t.PageIndex == pageIndex);

                    progress?.Report($"处理第 {pageIndex}/{total} 页…");
                    job.ProgressMessage = $"处理第 {pageIndex}/{total} 页";
                    // Progress is the share done before this page: with 4 pages it goes 0, 0.25,
                    // 0.5, 0.75, then 1 after the loop. The message shows the index against the
                    // PDF total, not the selected count.
                    job.Progress = (double)done / Math.Max(1, pageIndexes.Count);
                    await _repo.UpdateJobAsync(job).ConfigureAwait(false);

                    var page = await ProcessPdfPageAsync(job, layer, ocrVer, structureVer, ct).ConfigureAwait(false);
                    await _repo.UpsertPageAsync(page).ConfigureAwait(false);
                    done++;
                }
                job.Progress = 1;
            }

            // Vision（图片理解扩展点）
            var pages = await _repo.GetPagesAsync(jobId).ConfigureAwait(false);
            foreach (var p in pages.Where(x => x.NeedsVision && job.AutoVisionOnFigures))
            {
                var vr = await _vision.AnalyzeAsync(new VisionUnderstandRequest
                {
                    JobId = job.Id.ToString(),
                    PageIndex = p.PageIndex,
                    ImageBytes = [],
                    Hint = "describe_figure",
                    NearbyOcrBlocks = p.Blocks
                }, ct).ConfigureAwait(false);
                if (vr.Supported && !string.IsNullOrWhiteSpace(vr.Summary))
                {
                    p.VisionSummary = vr.Summary;
                    await _repo.UpsertPageAsync(p).ConfigureAwait(false);
                }
            }

            job.Status = DocumentVisionJobStatus.Succeeded;
            job.ProgressMessage = "完成";
            job.DurationMs = swAll.ElapsedMilliseconds;
            job.UpdatedAt = DateTimeOffset.UtcNow;
            await _repo.UpdateJobAsync(job).ConfigureAwait(false);
            progress?.Report("完成");
        }
        catch (OperationCanceledException)
        {
            job.Status = DocumentVisionJobStatus.Cancelled;
            job.ProgressMessage = "已取消";
            job.DurationMs = swAll.ElapsedMilliseconds;
            await _repo.UpdateJobAsync(job).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are logged and stored as Failed with the message, and not rethrown;
            // callers read the outcome from the row.
            _logger.LogError(ex, "DocumentVision Job 失败 {JobId}", jobId);
            job.Status = DocumentVisionJobStatus.Failed;
            job.ErrorMessage = ex.Message;
            job.ProgressMessage = "失败";
            job.DurationMs = swAll.ElapsedMilliseconds;
            await _repo.UpdateJobAsync(job).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A cache hit is returned rebound to this job, with FromCache set. Otherwise: a page with a
    /// usable text layer uses it with confidence 1.0; a page needing OCR when OCR is off keeps
    /// whatever layer text it has; anything else is rasterized at the job DPI and OCR'd. Each
    /// computed page is written to the cache.
    /// </summary>
    private async Task<DocumentVisionPageResult> ProcessPdfPageAsync(
        DocumentVisionJob job,
        PdfPageTextInfo layer,
        string ocrVer,
        string structureVer,
        CancellationToken ct)
    {
        var cached = await _repo.TryGetCacheAsync(job.ContentSha256, layer.PageIndex, ocrVer, structureVer).ConfigureAwait(false);
        if (cached != null)
        {
            cached.JobId = job.Id;
            cached.FromCache = true;
            return cached;
        }

        var sw = Stopwatch.StartNew();
        var page = new DocumentVisionPageResult
        {
            JobId = job.Id,
            PageIndex = layer.PageIndex,
            NeedsOcr = layer.NeedsOcr
        };

        if (!layer.NeedsOcr)
        {
            page.ExtractionMode = PageExtractionMode.TextLayer;
            page.Text = layer.Text;
            page.Blocks = [];
            page.MeanConfidence = 1.0;
            page.DurationMs = sw.ElapsedMilliseconds;
            await _repo.PutCacheAsync(job.ContentSha256, layer.PageIndex, ocrVer, structureVer, page).ConfigureAwait(false);
            return page;
        }

        if (!job.AllowOcr)
        {
            page.ExtractionMode = PageExtractionMode.TextLayer;
            page.Text = layer.Text;
            page.DurationMs = sw.ElapsedMilliseconds;
            await _repo.PutCacheAsync(job.ContentSha256, layer.PageIndex, ocrVer, structureVer, page).ConfigureAwait(false);
            return page;
        }

        var png = await _rasterizer.RasterizePdfPageAsync(job.SourcePath, layer.PageIndex, job.Dpi, ct).ConfigureAwait(false);
        await _ocr.EnsureInitializedAsync(ct).ConfigureAwait(false);
        var ocr = await _ocr.RecognizeAsync(png, ct).ConfigureAwait(false);
        // An OCR error fails the page, and so the job, only when neither OCR nor the text layer
        // produced any text.
        if (!string.IsNullOrWhiteSpace(ocr.Error) && string.IsNullOrWhiteSpace(ocr.Text)
            && string.IsNullOrWhiteSpace(layer.Text))
            throw new InvalidOperationException("OCR 失败：" + ocr.Error);

        // Mixed means the page had layer text yet still needed OCR; OCR text is used first, with
        // layer text as fallback when the OCR text is blank.
        page.ExtractionMode = string.IsNullOrWhiteSpace(layer.Text) ? PageExtractionMode.Ocr : PageExtractionMode.Mixed;
        page.Text = string.IsNullOrWhiteSpace(ocr.Text) ? layer.Text : ocr.Text;
        page.Blocks = ocr.Blocks;
        page.MeanConfidence = ocr.MeanConfidence;

        // With structure on, NeedsVision follows figure or image layout blocks; without it, text
        // under 20 trimmed characters sets it, so "Page 3" (6 characters) is flagged.
        if (job.EnableStructure)
        {
            await _structure.EnsureInitializedAsync(ct).ConfigureAwait(false);
            var st = await _structure.ExtractAsync(png, ocr, ct).ConfigureAwait(false);
            page.Structure = st.Structure;
            MarkNeedsVision(page);
        }
        else if ((page.Text?.Trim().Length ?? 0) < 20)
            page.NeedsVision = true;

        page.DurationMs = sw.ElapsedMilliseconds;
        await _repo.PutCacheAsync(job.ContentSha256, layer.PageIndex, ocrVer, structureVer, page).ConfigureAwait(false);
        return page;
    }

    /// <summary>
    /// Image version of the page step: the page is always marked NeedsOcr with Ocr mode. The
    /// structure pass gets the original file bytes, not a rasterized copy.
    /// </summary>
    private async Task<DocumentVisionPageResult> ProcessImagePageAsync(
        DocumentVisionJob job,
        int pageIndex,
        byte[] bytes,
        string ocrVer,
        string structureVer,
        CancellationToken ct,
        IProgress<string>? progress)
    {
        var cached = await _repo.TryGetCacheAsync(job.ContentSha256, pageIndex, ocrVer, structureVer).ConfigureAwait(false);
        if (cached != null)
        {
            cached.JobId = job.Id;
            cached.FromCache = true;
            return cached;
        }

        progress?.Report("OCR 识别中…");
        var sw = Stopwatch.StartNew();
        var page = new DocumentVisionPageResult
        {
            JobId = job.Id,
            PageIndex = pageIndex,
            NeedsOcr = true,
            ExtractionMode = PageExtractionMode.Ocr
        };

        // With OCR off, the page returns with empty text and is neither timed nor written to the
        // cache.
        if (!job.AllowOcr)
        {
            page.Text = "";
            return page;
        }

        await _ocr.EnsureInitializedAsync(ct).ConfigureAwait(false);
        var ocr = await _ocr.RecognizeAsync(bytes, ct).ConfigureAwait(false);
        // Unlike PDF pages there is no text layer to fall back on, so an error with blank OCR text
        // always fails the job.
        if (!string.IsNullOrWhiteSpace(ocr.Error) && string.IsNullOrWhiteSpace(ocr.Text))
            throw new InvalidOperationException("OCR 失败：" + ocr.Error);

        page.Text = ocr.Text;
        page.Blocks = ocr.Blocks;
        page.MeanConfidence = ocr.MeanConfidence;

        if (job.EnableStructure)
        {
            progress?.Report("版面/表格结构识别中…");
            await _structure.EnsureInitializedAsync(ct).ConfigureAwait(false);
            var st = await _structure.ExtractAsync(bytes, ocr, ct).ConfigureAwait(false);
            page.Structure = st.Structure;
            MarkNeedsVision(page);
        }
        else if ((page.Text?.Trim().Length ?? 0) < 20)
            page.NeedsVision = true;

        page.DurationMs = sw.ElapsedMilliseconds;
        await _repo.PutCacheAsync(job.ContentSha256, pageIndex, ocrVer, structureVer, page).ConfigureAwait(false);
        return page;
    }

    private static void MarkNeedsVision(DocumentVisionPageResult page)
    {
        // Any layout block of type "figure" or "image", in any case, sets NeedsVision; a null
        // Structure or no match leaves the flag as it was.
        if (page.Structure?.LayoutBlocks.Any(b =>
            string.Equals(b.Type, "figure", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(b.Type, "image", StringComparison.OrdinalIgnoreCase)) == true)
            page.NeedsVision = true;
    }

    /// <summary>
    /// Returns a list only when the filter JSON starts with "["; the {"max":N} form and unparseable
    /// JSON both give null, which means all pages.
    /// </summary>
    private static List<int>? ResolvePageIndexes(DocumentVisionJob job)
    {
        if (string.IsNullOrWhiteSpace(job.PagesFilterJson)) return null;
        try
        {
            if (job.PagesFilterJson.TrimStart().StartsWith("["))
                return JsonSerializer.Deserialize<List<int>>(job.PagesFilterJson);
        }
        catch { }
        return null;
    }
}
