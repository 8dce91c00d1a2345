/*
 * Downloads the runtime components and model archives listed in CDN JSON manifests and places them
 * under the application directory. EnsureRuntimeAssetsAsync fetches the versioned runtime manifest
 * and asks AssetLayoutMapper where each component belongs and whether it is already there. Missing
 * components are downloaded through IAssetTransport into a per-component staging folder, then
 * moved or unzipped into place. Runtime manifest fetches are retried through CdnHttpRetry and
 * saved to a local cache file, which is read back when the network fetch fails. The models
 * manifest is kept only in memory, for ten minutes. Every on-disk location comes from an option
 * template in which {dataRoot} is replaced by the constructor's data root.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Sydario.AssetDistribution.Http;
using Sydario.AssetDistribution.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Sydario.AssetDistribution;

public sealed class AssetAcquireService : IAssetAcquireService
{
    private readonly IAssetTransport _transport;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AssetDistributionOptions _options;
    private readonly ILogger<AssetAcquireService> _logger;
    private readonly string _dataRoot;

    /// <summary>
    /// Shared by all instances; case-insensitive matching lets manifest JSON use any casing for
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// In-memory copy of the models manifest, valid for ten minutes after
    /// _modelsManifestCachedAtUtc; it is per instance and is never written to disk.
    /// </summary>
    private ModelsManifest? _modelsManifestCache;
    private DateTime _modelsManifestCachedAtUtc;

    /// <summary>
    /// dataRoot is substituted for {dataRoot} in the option path templates, and options.Value is
    /// read once here, so later option changes are not seen.
    /// </summary>
    public AssetAcquireService(
        IAssetTransport transport,
        IHttpClientFactory httpClientFactory,
        IOptions<AssetDistributionOptions> options,
        ILogger<AssetAcquireService> logger,
        string dataRoot)
    {
        _transport = transport;
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;
        _dataRoot = dataRoot;
    }

    /// <summary>
    /// Cancellation is rethrown. Any other failure becomes Success=false with a message built by
    /// CdnHttpRetry.Flatten. Success=true can still hide soft-failed components, which appear in
    /// neither the acquired nor the skipped list.
    /// </summary>
    public async Task<AssetAcquireResult> EnsureRuntimeAssetsAsync(
        string appBaseDirectory,
        IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            EnsureCacheDirs();
            // Removes staging folders older than seven days before the run; the same cleanup runs
            // again after all components are processed.
            CleanupStaleStaging();
            progress?.Report(new AcquireProgress { Phase = "manifest", Message = "正在获取运行时 Manifest…" });

            var manifest = await FetchRuntimeManifestAsync(progress, cancellationToken).ConfigureAwait(false);
            // An empty component list is treated as a failure, not as a run with nothing to do.
            if (manifest.Components.Count == 0)
            {
                return new AssetAcquireResult { Success = false, ErrorMessage = "Manifest 无 components" };
            }

            var acquired = new List<string>();
            var skipped = new List<string>();

            var stagingRoot = ResolvePath(_options.Http.StagingDir);

            foreach (var component in manifest.Components)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var target = AssetLayoutMapper.Resolve(appBaseDirectory, component);
                // Presence is decided by AssetLayoutMapper alone; a present component is not
                // downloaded again.
                if (AssetLayoutMapper.IsPresent(target))
                {
                    // Repairs only a missing secondary copy without downloading. For example, the
                    // postgres tar exists under resources/postgresql but not under postgresql/, so
                    // it is copied from the primary.
                    if (!string.IsNullOrEmpty(target.AlsoCopyTo)
                        && File.Exists(target.PrimaryPath)
                        && !File.Exists(target.AlsoCopyTo))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target.AlsoCopyTo)!);
                        File.Copy(target.PrimaryPath, target.AlsoCopyTo, overwrite: true);
                    }

                    skipped.Add(component.Id);
                    progress?.Report(new AcquireProgress
                    {
                        Phase = "skip",
                        ComponentId = component.Id,
                        Message = $"已就绪，跳过: {component.Id}"
                    });
                    continue;
                }

                progress?.Report(new AcquireProgress
                {
                    Phase = "download",
                    ComponentId = component.Id,
                    Message = $"下载组件: {component.Id}"
                });

                // Per-component staging path: dots in the id become underscores, and the file name
                // comes from the manifest path after backslashes are normalized so that
                // GetFileName works on every OS. For example, id image.postgres with path
                // images\postgres-15.tar gives {staging}/image_postgres/postgres-15.tar.
                var stagingFile = Path.Combine(
                    stagingRoot,
                    component.Id.Replace('.', '_'),
                    Path.GetFileName(component.Path.Replace('\\', '/')));

                // Stamps every report from the transport and the materialize step with this
                // component's id; Progress<T> may deliver these reports asynchronously on the
                // captured context.
                var componentProgress = progress is null
                    ? null
                    : new Progress<AcquireProgress>(p =>
                        progress.Report(p with { ComponentId = component.Id }));

                try
                {
                    // Passes the manifest SHA-256 as given; a size of zero or less is passed as
                    // null.
                    await _transport.DownloadToFileAsync(
                        component.Path,
                        stagingFile,
                        component.Sha256,
                        component.SizeBytes > 0 ? component.SizeBytes : null,
                        componentProgress,
                        cancellationToken).ConfigureAwait(false);

                    await MaterializeAsync(stagingFile, target, componentProgress, cancellationToken).ConfigureAwait(false);
                    // After a move the staged file is already gone, so this matters for zip
                    // targets, whose archive stays in staging. The folder delete that follows
                    // succeeds only if the folder is now empty.
                    TryDeleteQuiet(stagingFile);
                    TryDeleteQuiet(Path.GetDirectoryName(stagingFile));

                    acquired.Add(component.Id);
                    progress?.Report(new AcquireProgress
                    {
                        Phase = "complete",
                        ComponentId = component.Id,
                        Message = $"组件就绪: {component.Id}"
                    });
                }
                catch (OperationCanceledException)
                {
                    // Caught before the soft-fail filter, so a cancelled document-vision download
                    // ends the run instead of being logged as a skipped optional component.
                    throw;
                }
                catch (Exception ex) when (AssetLayoutMapper.IsSoftFailComponent(component.Id))
                {
                    // Only the document-vision ids reach this handler; the loop then continues. A
                    // failure of any other component leaves the loop for the outer catch, and the
                    // components after it are not processed.
                    _logger.LogWarning(ex, "Soft-fail component {Id} skipped", component.Id);
                    progress?.Report(new AcquireProgress
                    {
                        Phase = "soft-fail",
                        ComponentId = component.Id,
                        Message = $"可选组件失败（可稍后重试）: {component.Id} — {ex.Message}"
                    });
                }
            }

            CleanupStaleStaging();
            return new AssetAcquireResult { Success = true, AcquiredComponentIds = acquired, SkippedComponentIds = skipped };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "EnsureRuntimeAssets failed");
            return new AssetAcquireResult
            {
                Success = false,
                ErrorMessage = CdnHttpRetry.Flatten(ex)
            };
        }
    }

    /// <summary>
    /// Returns null for a blank name, no match, or any error while reading the manifest. Because
    /// the catch takes every Exception, cancellation also yields null here.
    /// </summary>
    public async Task<ModelArtifact?> TryFindModelArtifactAsync(
        string ollamaNameOrId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ollamaNameOrId))
        {
            return null;
        }

        try
        {
            var models = await FetchModelsManifestAsync(cancellationToken).ConfigureAwait(false);
            // The first entry whose OllamaName or Id equals the input, ignoring case, wins.
            return models.Models.FirstOrDefault(m =>
                string.Equals(m.OllamaName, ollamaNameOrId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.Id, ollamaNameOrId, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取 CDN 模型 Manifest 失败，无法取到 {Name} 的体积", ollamaNameOrId);
            return null;
        }
    }

    /// <summary>
    /// Unlike the runtime path, this downloads straight into destinationDirectory with no staging
    /// step. A manifest fetch failure surfaces as the not-found InvalidOperationException, because
    /// TryFindModelArtifactAsync returns null in that case. Returns the full path of the downloaded
    /// file.
    /// </summary>
    public async Task<string> DownloadModelTarAsync(
        string ollamaNameOrId,
        string destinationDirectory,
        IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureCacheDirs();
        Directory.CreateDirectory(destinationDirectory);

        progress?.Report(new AcquireProgress { Phase = "manifest", Message = "正在获取模型 Manifest…" });
        var artifact = await TryFindModelArtifactAsync(ollamaNameOrId, cancellationToken).ConfigureAwait(false);

        if (artifact is null || string.IsNullOrWhiteSpace(artifact.Path))
        {
            throw new InvalidOperationException($"CDN 模型 Manifest 中未找到: {ollamaNameOrId}");
        }

        var fileName = Path.GetFileName(artifact.Path.Replace('\\', '/'));
        var dest = Path.Combine(destinationDirectory, fileName);
        // Progress reports use the manifest id, or the caller's name when the artifact has no id.
        var modelId = string.IsNullOrWhiteSpace(artifact.Id) ? ollamaNameOrId : artifact.Id;

        var componentProgress = progress is null
            ? null
            : new Progress<AcquireProgress>(p => progress.Report(p with { ComponentId = modelId }));

        // A blank hash is passed as null here, while the runtime path passes component.Sha256
        // unchanged.
        await _transport.DownloadToFileAsync(
            artifact.Path,
            dest,
            string.IsNullOrWhiteSpace(artifact.Sha256) ? null : artifact.Sha256,
            artifact.SizeBytes > 0 ? artifact.SizeBytes : null,
            componentProgress,
            cancellationToken).ConfigureAwait(false);

        return dest;
    }

    /// <summary>
    /// A ZipExtract target is unpacked from the staging file into ExtractToDirectory, overwriting
    /// existing files; PrimaryPath is not used, and the archive is left for the caller to delete. A
    /// File target has its staged file moved to PrimaryPath and then mirrored to AlsoCopyTo.
    /// </summary>
    private async Task MaterializeAsync(
        string stagingFile,
        LocalTarget target,
        IProgress<AcquireProgress>? progress,
        CancellationToken ct)
    {
        if (target.Kind == LocalTargetKind.ZipExtract)
        {
            if (string.IsNullOrEmpty(target.ExtractToDirectory))
            {
                throw new InvalidOperationException("ZipExtract 缺少 ExtractToDirectory");
            }

            progress?.Report(new AcquireProgress { Phase = "extract", Message = $"解压到 {target.ExtractToDirectory}" });
            Directory.CreateDirectory(target.ExtractToDirectory);
            // Task.Run keeps the synchronous extraction off the caller's thread; the token can
            // only stop the task before it starts, not the extraction itself.
            await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(
                stagingFile,
                target.ExtractToDirectory,
                overwriteFiles: true), ct).ConfigureAwait(false);
            return;
        }

        var primaryDir = Path.GetDirectoryName(target.PrimaryPath);
        if (!string.IsNullOrEmpty(primaryDir))
        {
            Directory.CreateDirectory(primaryDir);
        }

        // File.Move without overwrite throws when the destination exists, so the old file is
        // removed first.
        if (File.Exists(target.PrimaryPath))
        {
            File.Delete(target.PrimaryPath);
        }

        try
        {
            File.Move(stagingFile, target.PrimaryPath);
        }
        catch (IOException)
        {
            // This fallback leaves both copies until the staging file is deleted explicitly.
            File.Copy(stagingFile, target.PrimaryPath, overwrite: true);
            File.Delete(stagingFile);
        }

        if (!string.IsNullOrEmpty(target.AlsoCopyTo))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target.AlsoCopyTo)!);
            // The secondary copy is taken from the primary after the move, so both hold the same
            // bytes.
            File.Copy(target.PrimaryPath, target.AlsoCopyTo, overwrite: true);
        }
    }

    /// <summary>
    /// The leading 'v' is trimmed from ProductVersion and added back, so "1.2.0" and "v1.2.0" both
    /// give the URL {base}v1.2.0/manifest.json and the cache file v1.2.0-runtime.json.
    /// </summary>
    private async Task<RuntimeManifest> FetchRuntimeManifestAsync(
        IProgress<AcquireProgress>? progress,
        CancellationToken ct)
    {
        EnsureCacheDirs();
        var cachePath = Path.Combine(
            ResolvePath(_options.Http.ManifestCacheDir),
            $"v{_options.ProductVersion.TrimStart('v')}-runtime.json");
        // The attempt count is forced into the range 1 to 8; the default option value is 4.
        var maxAttempts = Math.Clamp(_options.Http.MaxAttempts, 1, 8);

        try
        {
            // Assigned inside the retried callback, because the result is carried out through this
            // captured variable rather than returned by ExecuteAsync.
            RuntimeManifest? manifest = null;
            await CdnHttpRetry.ExecuteAsync(
                    async token =>
                    {
                        var client = _httpClientFactory.CreateClient("Sydario.AssetDistribution.Cdn");
                        var url = $"{NormalizeBase(_options.Http.BaseUrl)}v{_options.ProductVersion.TrimStart('v')}/manifest.json";
                        using var response = await client.GetAsync(url, token).ConfigureAwait(false);
                        response.EnsureSuccessStatusCode();
                        var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                        manifest = JsonSerializer.Deserialize<RuntimeManifest>(json, JsonOptions)
                                       ?? throw new InvalidDataException("Runtime manifest 为空");
                        // The cache is written only after the JSON deserializes to a non-null
                        // manifest, so the fallback never reads text that failed that check. A
                        // failed cache write is logged at debug level and does not fail the fetch.
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                            await File.WriteAllTextAsync(cachePath, json, token).ConfigureAwait(false);
                        }
                        catch (Exception cacheEx)
                        {
                            _logger.LogDebug(cacheEx, "Manifest cache write skipped");
                        }
                    },
                    maxAttempts,
                    progress,
                    "获取运行时 Manifest",
                    ct)
                .ConfigureAwait(false);

            return manifest ?? throw new InvalidDataException("Runtime manifest 为空");
        }
        catch (Exception ex) when (File.Exists(cachePath))
        {
            // Any failure, including bad JSON from the network, falls back to the cache only when
            // the cache file exists; otherwise the exception propagates to
            // EnsureRuntimeAssetsAsync.
            _logger.LogWarning(ex, "Manifest network failed; using cache {Path}", cachePath);
            progress?.Report(new AcquireProgress
            {
                Phase = "manifest",
                Message = $"网络获取 Manifest 失败，使用本地缓存（{CdnHttpRetry.Flatten(ex)}）"
            });
            var cached = await File.ReadAllTextAsync(cachePath, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<RuntimeManifest>(cached, JsonOptions)
                   ?? throw new InvalidDataException("Runtime manifest 缓存无效");
        }
    }

    /// <summary>
    /// A cached manifest younger than ten minutes is returned without a network call. An expired
    /// cache is not used as a fallback, and the fields change only after a successful fetch.
    /// Progress is not reported.
    /// </summary>
    private async Task<ModelsManifest> FetchModelsManifestAsync(CancellationToken ct)
    {
        if (_modelsManifestCache is not null
            && DateTime.UtcNow - _modelsManifestCachedAtUtc < TimeSpan.FromMinutes(10))
        {
            return _modelsManifestCache;
        }

        var maxAttempts = Math.Clamp(_options.Http.MaxAttempts, 1, 8);
        ModelsManifest? manifest = null;
        await CdnHttpRetry.ExecuteAsync(
                async token =>
                {
                    var client = _httpClientFactory.CreateClient("Sydario.AssetDistribution.Cdn");
                    var url = $"{NormalizeBase(_options.Http.BaseUrl)}models/manifest.json";
                    using var response = await client.GetAsync(url, token).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    manifest = await response.Content.ReadFromJsonAsync<ModelsManifest>(JsonOptions, token)
                                   .ConfigureAwait(false)
                               ?? throw new InvalidDataException("Models manifest 为空");
                },
                maxAttempts,
                progress: null,
                "获取模型 Manifest",
                ct)
            .ConfigureAwait(false);

        _modelsManifestCache = manifest ?? throw new InvalidDataException("Models manifest 为空");
        _modelsManifestCachedAtUtc = DateTime.UtcNow;
        return _modelsManifestCache;
    }

    /// <summary>
    /// Creates all three configured folders, even though a given call may use only some of them.
    /// </summary>
    private void EnsureCacheDirs()
    {
        Directory.CreateDirectory(ResolvePath(_options.Http.CheckpointDir));
        Directory.CreateDirectory(ResolvePath(_options.Http.StagingDir));
        Directory.CreateDirectory(ResolvePath(_options.Http.ManifestCacheDir));
    }

    /// <summary>
    /// Deletes only the top-level subfolders of staging whose last write time is more than seven
    /// days old; files directly in the staging root are left alone. Per-folder errors are ignored,
    /// and an error while listing is logged at debug level.
    /// </summary>
    private void CleanupStaleStaging()
    {
        var staging = ResolvePath(_options.Http.StagingDir);
        try
        {
            if (!Directory.Exists(staging))
            {
                return;
            }

            foreach (var dir in Directory.EnumerateDirectories(staging))
            {
                try
                {
                    var info = new DirectoryInfo(dir);
                    if (info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7))
                    {
                        info.Delete(recursive: true);
                    }
                }
                catch
                {
                    // ignore cleanup failures
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Staging cleanup skipped");
        }
    }

    /// <summary>
    /// For example, "{dataRoot}/cache/cdn-staging" with data root C:/Data becomes
    /// C:\Data\cache\cdn-staging on Windows. The slash replacement runs after substitution, so it
    /// also converts slashes inside the data root.
    /// </summary>
    private string ResolvePath(string template) =>
        template
            .Replace("{dataRoot}", _dataRoot, StringComparison.OrdinalIgnoreCase)
            .Replace('/', Path.DirectorySeparatorChar);

    /// <summary>
    /// Guarantees a trailing slash, so appending relative paths such as models/manifest.json forms
    /// a valid URL.
    /// </summary>
    private static string NormalizeBase(string baseUrl)
    {
        return baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
    }

    /// <summary>
    /// Deletes a file, or a directory only when it is empty; every error is swallowed, so cleanup
    /// never fails the caller.
    /// </summary>
    private static void TryDeleteQuiet(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }
}
