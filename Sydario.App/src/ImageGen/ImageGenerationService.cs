/*
 * Runs local image generation and edit jobs through a ComfyUI engine, and installs or removes the
 * packages those jobs need. SubmitAsync stores a job in a shared dictionary and starts RunJobAsync
 * in the background. A one-permit semaphore lets only one job run at a time. Each run checks
 * readiness, prepares GGUF dependencies when needed, starts the engine and runs the workflow,
 * writing status, stage and progress onto the stored job, which callers poll through GetJob.
 * EnsurePackageAsync downloads, unpacks and flattens a package into a folder chosen from its
 * catalog id, and RemovePackageAsync deletes that same location.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using Sydario.App.Configuration;
using Sydario.ModelManagement.Interfaces;
using Sydario.AssetDistribution;
using Sydario.AssetDistribution.Models;
using Microsoft.Extensions.Logging;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.ImageGen;

/// <summary>
/// 本机 ComfyUI HTTP 客户端（懒启动 comfy-hint），支持渐进步骤与真实下载字节进度。
/// </summary>
public sealed class ImageGenerationService : IImageGenerationService
{
    private readonly ISydarioDataPaths _paths;
    private readonly IUserPreferencesService _prefs;
    private readonly IAssetAcquireService _acquire;
    private readonly ILogger<ImageGenerationService> _logger;
    private readonly IWslContainerdLogger _appLog;
    /// <summary>
    /// Every submitted job, keyed by its id; RunJobAsync, Fail and TryCancel change these job
    /// objects in place, and pollers see the changes through GetJob.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ImageGenJob> _jobs = new();
    /// <summary>
    /// Single permit: a second RunJobAsync waits here until the running job releases it in its
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    public ImageGenerationService(
        ISydarioDataPaths paths,
        IUserPreferencesService prefs,
        IAssetAcquireService acquire,
        ILogger<ImageGenerationService> logger,
        IWslContainerdLogger appLog)
    {
        _paths = paths;
        _prefs = prefs;
        _acquire = acquire;
        _logger = logger;
        _appLog = appLog;
    }

    /// <inheritdoc />
    public async Task<ImageGenReadiness> GetReadinessAsync(CancellationToken cancellationToken = default)
    {
        // Readiness is recomputed on every call from the current default model ids and what is on
        // disk, so a just-installed or just-removed package is reflected at once.
        var prefs = await _prefs.GetUserPreferencesAsync().ConfigureAwait(false);
        var genId = prefs.DefaultImageGenerationModelId;
        var editId = prefs.DefaultImageEditModelId;
        var genOk = ImageGenPaths.ModelDirReady(_paths, genId);
        var editOk = ImageGenPaths.ModelDirReady(_paths, editId);
        var runtimeOk = ImageGenPaths.RuntimeLooksReady(_paths);
        var accelOk = ImageGenPaths.AccelerationReady(_paths);
        var banner = BuildBanner(genOk, editOk, runtimeOk, genId, editId);
        return new ImageGenReadiness
        {
            ImageGenModelReady = genOk,
            ImageEditModelReady = editOk,
            RuntimeReady = runtimeOk,
            AccelerationReady = accelOk,
            ImageGenModelId = genId,
            ImageEditModelId = editId,
            Banner = banner,
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<(string Value, string DisplayText)> ListInstalledGenModels()
        => ListInstalled("qwen-image-2512", "image");

    public IReadOnlyList<(string Value, string DisplayText)> ListInstalledEditModels()
        => ListInstalled("qwen-image-edit", "image_edit");

    /// <summary>
    /// Returns every non-empty subfolder of the image root except "loras", with the folder name as
    /// both value and display text. The condition reduces to this: for the "image" tag, folders
    /// without "edit" in their name plus any containing folderHint; for the "image_edit" tag,
    /// folders containing "edit". For example, "qwen-image-2512-q4" appears only in the generation
    /// list, "qwen-image-edit-2512-q4" only in the edit list, and an unrelated folder "foo" appears
    /// in the generation list.
    /// </summary>
    private List<(string Id, string DisplayName)> ListInstalled(string folderHint, string tag)
    {
        var root = ImageGenPaths.Root(_paths);
        var list = new List<(string, string)>();
        if (!Directory.Exists(root)) return list;
        foreach (var dir in Directory.GetDirectories(root))
        {
            var name = Path.GetFileName(dir);
            if (name.Equals("loras", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) continue;
            var isEdit = name.Contains("edit", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(tag, "image_edit", StringComparison.OrdinalIgnoreCase) == isEdit
                || name.Contains(folderHint, StringComparison.OrdinalIgnoreCase)
                || (!(string.Equals(tag, "image", StringComparison.OrdinalIgnoreCase) && isEdit)
                    && (!string.Equals(tag, "image_edit", StringComparison.OrdinalIgnoreCase) || isEdit)))
            {
                list.Add((name, name));
            }
        }
        return list;
    }

    /// <inheritdoc />
    public async Task<ImageGenJob> SubmitAsync(ImageGenSubmitRequest request, CancellationToken cancellationToken = default)
    {
        // The job is stored before the background run starts, so GetJob can find it as soon as
        // this method returns.
        var job = new ImageGenJob { Kind = request.Kind, Request = request };
        _jobs[job.Id] = job;
        // Only the first 8 hex digits of the id and the prompt length are logged, not the prompt
        // text.
        _appLog.LogInformation("[ImageGen] 提交任务 id={0} kind={1} model={2} aspect={3} promptLen={4}",
            job.Id.ToString("N")[..8], request.Kind, request.ModelId ?? "(default)", request.AspectRatio, (request.Prompt ?? "").Length);
        // Fire-and-forget: the caller gets the job back while it may still be queued. RunJobAsync
        // catches its own exceptions and records them on the job.
        _ = Task.Run(() => RunJobAsync(job));
        await Task.CompletedTask.ConfigureAwait(false);
        return job;
    }

    /// <inheritdoc />
    public ImageGenJob? GetJob(Guid id) => _jobs.TryGetValue(id, out var j) ? j : null;

    /// <inheritdoc />
    public bool TryCancel(Guid id)
    {
        // Returns false for unknown, succeeded or failed jobs. It only sets the flag; running
        // steps are not interrupted, and RunJobAsync observes Cancelled at its checkpoints.
        if (!_jobs.TryGetValue(id, out var job)) return false;
        if (job.Status is ImageGenJobStatus.Succeeded or ImageGenJobStatus.Failed) return false;
        job.Status = ImageGenJobStatus.Cancelled;
        job.Stage = "已取消";
        _appLog.LogInformation("[ImageGen] 取消任务 id={0}", id.ToString("N")[..8]);
        return true;
    }

    /// <inheritdoc />
    public async Task EnsurePackageAsync(string catalogId, IProgress<AcquireProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        _appLog.LogInformation("[ImageGen] 开始下载资源 {0}", catalogId);
        // Downloads are staged under DataRoot/cache/cdn-image-gen, separate from the folder they
        // are unpacked into.
        var staging = Path.Combine(_paths.DataRoot, "cache", "cdn-image-gen");
        Directory.CreateDirectory(staging);
        var file = await _acquire.DownloadModelTarAsync(catalogId, staging, progress, cancellationToken).ConfigureAwait(false);
        // Ids containing "lightning" are checked first and go to the LoRA folder, then "runtime"
        // ids go to the runtime folder. Any other id gets its own folder under the image root,
        // e.g. "image.qwen-image-2512-q4" becomes root/qwen-image-2512-q4.
        var extractTo = catalogId.Contains("lightning", StringComparison.OrdinalIgnoreCase)
            ? ImageGenPaths.LoraDir(_paths)
            : catalogId.Contains("runtime", StringComparison.OrdinalIgnoreCase)
                ? ImageGenPaths.RuntimeDir(_paths)
                : Path.Combine(ImageGenPaths.Root(_paths), SanitizeStem(catalogId));
        Directory.CreateDirectory(extractTo);
        progress?.Report(new AcquireProgress { Phase = "extract", Message = "正在解压生图资源…" });
        _appLog.LogInformation("[ImageGen] 解压 {0} → {1}", Path.GetFileName(file), extractTo);
        await Task.Run(() =>
        {
            // Only a file ending in .zip is unpacked here; for any other file name this step goes
            // straight to FlattenExtract.
            if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                ZipFile.ExtractToDirectory(file, extractTo, overwriteFiles: true);
            FlattenExtract(extractTo, catalogId);
        }, cancellationToken).ConfigureAwait(false);
        // A runtime install also writes the extra model paths and installs the GGUF bootstrap, so
        // a fresh engine can find the models and load GGUF weights.
        if (catalogId.Contains("runtime", StringComparison.OrdinalIgnoreCase))
        {
            ComfyImageGenClient.WriteExtraModelPaths(_paths);
            await ComfyGgufBootstrap.EnsureInstalledAsync(_paths, progress, _logger, _appLog, cancellationToken).ConfigureAwait(false);
        }
        _logger.LogInformation("已安装生图包 {Id} → {Dir}", catalogId, extractTo);
        _appLog.LogInformation("[ImageGen] 资源已就绪 {0} → {1}", catalogId, extractTo);
    }

    /// <inheritdoc />
    public async Task RemovePackageAsync(string catalogId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _appLog.LogInformation("[ImageGen] 开始卸载资源 {0}（后台线程）", catalogId);
        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (catalogId.Contains("runtime", StringComparison.OrdinalIgnoreCase))
            {
                // The engine is stopped first, because the runtime folder it runs from is deleted
                // next.
                ComfyImageGenClient.StopStarted();
                var dir = ImageGenPaths.RuntimeDir(_paths);
                _appLog.LogInformation("[ImageGen] 删除运行时目录 {0}", dir);
                DeleteDir(dir);
                return;
            }
            if (catalogId.Contains("lightning", StringComparison.OrdinalIgnoreCase))
            {
                var dir = ImageGenPaths.LoraDir(_paths);
                if (Directory.Exists(dir))
                {
                    // Only files with "Lightning" in their name are removed, searching subfolders
                    // too; the LoRA folder and other files in it stay, and per-file failures are
                    // ignored.
                    foreach (var f in Directory.EnumerateFiles(dir, "*Lightning*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { /* ignore */ }
                    }
                }
                return;
            }
            // Other ids map to their model folder; if it cannot be resolved, nothing is deleted.
            var modelDir = ImageGenPaths.ResolveModelDir(_paths, catalogId);
            if (!string.IsNullOrWhiteSpace(modelDir)) DeleteDir(modelDir);
        }, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("已卸载生图包 {Id}", catalogId);
        _appLog.LogInformation("[ImageGen] 已卸载资源 {0}", catalogId);
    }

    /// <summary>
    /// Handles archives that wrap their content in one top folder. If, ignoring README.txt, the
    /// target holds exactly one folder whose name contains "ComfyUI" or "portable" or equals
    /// "loras", that folder's children are lifted one level. For example,
    /// target/ComfyUI_portable/run.bat is copied to target/run.bat.
    /// </summary>
    private static void FlattenExtract(string extractTo, string catalogId)
    {
        if (!Directory.Exists(extractTo)) return;
        var entries = Directory.GetFileSystemEntries(extractTo).Where(p => !string.Equals(Path.GetFileName(p), "README.txt", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (entries.Length == 1 && Directory.Exists(entries[0]))
        {
            var wrap = entries[0];
            var wrapName = Path.GetFileName(wrap);
            if (wrapName.Contains("ComfyUI", StringComparison.OrdinalIgnoreCase)
                || wrapName.Contains("portable", StringComparison.OrdinalIgnoreCase)
                || wrapName.Equals("loras", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var child in Directory.GetFileSystemEntries(wrap))
                {
                    var dest = Path.Combine(extractTo, Path.GetFileName(child));
                    // A subfolder that already exists at the destination is merged by copying;
                    // otherwise it is moved. Files are copied with overwrite.
                    if (Directory.Exists(child))
                    {
                        if (Directory.Exists(dest)) CopyMerge(child, dest);
                        else Directory.Move(child, dest);
                    }
                    else File.Copy(child, dest, true);
                }
            }
        }
        // For Lightning packs, files directly inside target/loras are also copied to the target
        // itself, since for these packs the target already is the LoRA folder.
        if (catalogId.Contains("lightning", StringComparison.OrdinalIgnoreCase))
        {
            var loras = Path.Combine(extractTo, "loras");
            if (Directory.Exists(loras))
            {
                foreach (var f in Directory.EnumerateFiles(loras, "*.*", SearchOption.TopDirectoryOnly))
                    File.Copy(f, Path.Combine(extractTo, Path.GetFileName(f)), true);
            }
        }
    }

    /// <summary>
    /// Recursive copy that overwrites existing files and leaves the source tree in place.
    /// </summary>
    private static void CopyMerge(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var f in Directory.EnumerateFiles(src)) File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
        foreach (var d in Directory.EnumerateDirectories(src))
            CopyMerge(d, Path.Combine(dest, Path.GetFileName(d)));
    }

    /// <summary>
    /// Attributes are reset to Normal first so read-only files do not block the recursive delete.
    /// If that delete fails, a second pass deletes files one by one and then tries the folder
    /// again, swallowing errors in that pass.
    /// </summary>
    private static void DeleteDir(string dir)
    {
        if (!Directory.Exists(dir)) return;
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { /* ignore */ }
            }
            Directory.Delete(dir, recursive: true);
        }
        catch (Exception)
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { /* ignore */ }
            }
            try { Directory.Delete(dir, recursive: true); } catch { /* ignore */ }
        }
    }

    private async Task RunJobAsync(ImageGenJob job)
    {
        // No token is passed to the wait, so a queued job waits for the running one to finish;
        // TryCancel only takes effect on the check below.
        await _runGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A job cancelled while queued exits here; the finally block still releases the
            // permit.
            if (job.Status == ImageGenJobStatus.Cancelled) return;
            job.Status = ImageGenJobStatus.Running;
            job.Stage = "检查环境";
            job.ProgressPct = 5;
            _appLog.LogInformation("[ImageGen] 任务开始 id={0} kind={1}", job.Id.ToString("N")[..8], job.Kind);

            // Readiness is read again at run time, because packages may have changed since the job
            // was submitted.
            var ready = await GetReadinessAsync().ConfigureAwait(false);
            var isTextToImage = job.Kind == ImageGenJobKind.TextToImage;
            if (!(isTextToImage ? ready.ImageGenModelReady : ready.ImageEditModelReady))
            {
                Fail(job, isTextToImage ? "尚未下载或配置图片生成模型。" : "尚未下载或配置图片编辑模型。");
                return;
            }
            if (!ready.RuntimeReady)
            {
                Fail(job, "生图引擎尚未安装。请到「设置 → 图片生成」下载生图引擎。");
                return;
            }

            var prefs = await _prefs.GetUserPreferencesAsync().ConfigureAwait(false);
            // Lightning is used only when the preference is on and the acceleration files are
            // present; any value the request carried is overwritten.
            job.Request.UseLightning = prefs.ImageGenAccelerationEnabled && ready.AccelerationReady;
            // A blank model id falls back to the default generation or edit model, depending on
            // the job kind.
            if (string.IsNullOrWhiteSpace(job.Request.ModelId))
            {
                job.Request.ModelId = job.Kind == ImageGenJobKind.Edit
                    ? ready.ImageEditModelId
                    : ready.ImageGenModelId;
            }

            if (job.Kind == ImageGenJobKind.Edit && job.Request.SourceImagePaths.Count == 0)
            {
                Fail(job, "请至少添加一张要编辑的图片。");
                return;
            }

            var modelDir = ImageGenPaths.ResolveModelDir(_paths, job.Request.ModelId!);
            // GGUF mode is chosen when any *.gguf file exists anywhere under the model folder; an
            // unresolved folder means no GGUF.
            var needsGguf = modelDir != null
                && Directory.EnumerateFiles(modelDir, "*.gguf", SearchOption.AllDirectories).Any();
            if (needsGguf)
            {
                job.Stage = "检查 GGUF 依赖";
                job.ProgressPct = 12;
                _appLog.LogInformation("[ImageGen] Q4/GGUF：files={0} pip_gguf={1}",
                    ComfyGgufBootstrap.FilesPresent(_paths),
                    ComfyGgufBootstrap.PythonGgufImportable(_paths));
                // This step and the engine steps below use CancellationToken.None, so cancelling
                // cannot stop them midway; only the status checks after them react.
                await ComfyGgufBootstrap.EnsureReadyAsync(_paths, null, _logger, _appLog, CancellationToken.None).ConfigureAwait(false);
            }

            job.Stage = "启动生图引擎";
            job.ProgressPct = 20;
            await ComfyImageGenClient.EnsureStartedAsync(_paths, _logger, _appLog, CancellationToken.None).ConfigureAwait(false);
            if (job.Status == ImageGenJobStatus.Cancelled) return;

            if (!await ComfyImageGenClient.IsListeningAsync(CancellationToken.None).ConfigureAwait(false))
            {
                Fail(job, "生图引擎未在本机 8188 端口响应。请确认已下载 Comfy 运行时，或手动运行运行时目录中的 sydario-start。");
                return;
            }

            // 引擎常在 Q4/GGUF 依赖装完之前先起来；探测未加载则补依赖 + 重启一次
            if (needsGguf)
            {
                var names = await ComfyImageGenClient.GetObjectInfoNodeNamesAsync(CancellationToken.None).ConfigureAwait(false);
                if (!names.Contains("UnetLoaderGGUF"))
                {
                    job.Stage = "修复 GGUF 节点";
                    job.ProgressPct = 22;
                    _appLog.LogWarning("[ImageGen] 引擎已启动但无 UnetLoaderGGUF（节点数={0}），强制补依赖并重启", names.Count);
                    await ComfyGgufBootstrap.EnsureReadyAsync(_paths, null, _logger, _appLog, CancellationToken.None).ConfigureAwait(false);
                    ComfyImageGenClient.StopStarted();
                    // The node cache is cleared before and after the restart, so the next lookup
                    // asks the freshly started engine instead of returning the old node list.
                    ComfyImageGenClient.InvalidateNodeCache();
                    await ComfyImageGenClient.EnsureStartedAsync(_paths, _logger, _appLog, CancellationToken.None).ConfigureAwait(false);
                    ComfyImageGenClient.InvalidateNodeCache();
                    names = await ComfyImageGenClient.GetObjectInfoNodeNamesAsync(CancellationToken.None).ConfigureAwait(false);
                    if (!names.Contains("UnetLoaderGGUF"))
                    {
                        Fail(job, "生图引擎仍未加载 GGUF 节点（已安装 ComfyUI-GGUF 与 gguf 包）。请重启应用后再试，或改用 FP8/BF16。");
                        return;
                    }
                    _appLog.LogInformation("[ImageGen] UnetLoaderGGUF 已就绪");
                }
            }

            job.Stage = "提交工作流";
            job.ProgressPct = 35;
            _appLog.LogInformation("[ImageGen] 提交 Comfy 工作流 id={0} model={1} lightning={2}",
                job.Id.ToString("N")[..8], job.Request.ModelId ?? "?", job.Request.UseLightning);
            var outputPath = await ComfyImageGenClient.RunWorkflowAsync(_paths, job, _logger, _appLog, CancellationToken.None).ConfigureAwait(false);
            // A job cancelled while the workflow ran keeps its Cancelled status, and the produced
            // file is not recorded on it.
            if (job.Status == ImageGenJobStatus.Cancelled) return;
            job.OutputPaths.Add(outputPath);
            job.Status = ImageGenJobStatus.Succeeded;
            job.Stage = "完成";
            job.ProgressPct = 100;
            _appLog.LogInformation("[ImageGen] 任务成功 id={0} output={1}", job.Id.ToString("N")[..8], outputPath);
        }
        catch (OperationCanceledException)
        {
            // A cancellation exception thrown by a step is recorded as Cancelled, not Failed.
            job.Status = ImageGenJobStatus.Cancelled;
            job.Stage = "已取消";
            _appLog.LogWarning("[ImageGen] 任务已取消 id={0}", job.Id.ToString("N")[..8]);
        }
        catch (Exception ex)
        {
            // Any other exception fails the job with its message, so SubmitAsync callers never see
            // it thrown.
            _appLog.LogError(ex, "[ImageGen] 任务失败 id={0}: {1}", job.Id.ToString("N")[..8], ex.Message);
            Fail(job, ex.Message);
        }
        finally
        {
            _runGate.Release();
        }
    }

    private void Fail(ImageGenJob job, string error)
    {
        // Progress is set to 100 on failure too, so a progress display reaches its end when the
        // job stops.
        job.Status = ImageGenJobStatus.Failed;
        job.Error = error;
        job.Stage = "失败";
        job.ProgressPct = 100;
        _appLog.LogError("[ImageGen] 失败 id={0}: {1}", job.Id.ToString("N")[..8], error);
    }

    /// <summary>
    /// Strips one leading "image." or "runtime." and turns slashes into dashes, e.g.
    /// "image.qwen-image-edit-2512-q4" becomes "qwen-image-edit-2512-q4".
    /// </summary>
    private static string SanitizeStem(string id)
    {
        var s = id.Trim();
        if (s.StartsWith("image.", StringComparison.OrdinalIgnoreCase)) s = s["image.".Length..];
        if (s.StartsWith("runtime.", StringComparison.OrdinalIgnoreCase)) s = s["runtime.".Length..];
        return s.Replace('/', '-').Replace('\\', '-');
    }

    /// <summary>
    /// The first matching case wins: no generation model id set, id set but its folder not ready,
    /// or runtime missing. Otherwise the result is an empty string, which callers read as nothing
    /// to warn about.
    /// </summary>
    private static string BuildBanner(bool genOk, bool editOk, bool runtime, string? genId, string? editId)
    {
        if (!genOk && string.IsNullOrWhiteSpace(genId))
            return "尚未下载图片生成模型。请打开模型管理下载推荐包并设为默认。";
        if (!genOk)
            return "已绑定图片生成模型，但本机尚未找到权重目录。请重新下载。";
        if (!runtime)
            return "模型已就绪，但生图引擎未安装。请下载生图运行时。";
        return "";
    }
}
