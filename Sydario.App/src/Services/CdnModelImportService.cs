/*
 * Installs a model package delivered as a tar archive. It downloads the archive into a cache
 * folder and extracts it into a throwaway staging folder. From there it copies only the manifests
 * and blobs trees into the storage root chosen by the model management service, then optionally
 * registers the model. When that root is not the app's own models folder, the trees are copied
 * there too, and failures of that second copy are only logged. Progress passes through extract,
 * import, optionally register, then complete, and the staging folder is removed whatever the
 * outcome.
 */
using System.Formats.Tar;
using Sydario.App.Configuration;
using Sydario.AssetDistribution;
using Sydario.AssetDistribution.Models;
using Sydario.ModelManagement.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sydario.App.Services;

/// <summary>从 CDN 拉取的 Ollama 模型包，写入用户模型目录并登记到本机模型配置。</summary>
public sealed class CdnModelImportService : ICdnModelImportService
{
    private readonly IAssetAcquireService _acquire;
    private readonly ISydarioDataPaths _paths;
    private readonly IModelManagementService _modelManagement;
    private readonly ILogger<CdnModelImportService> _logger;

    public CdnModelImportService(
        IAssetAcquireService acquire,
        ISydarioDataPaths paths,
        IModelManagementService modelManagement,
        ILogger<CdnModelImportService> logger)
    {
        _acquire = acquire;
        _paths = paths;
        _modelManagement = modelManagement;
        _logger = logger;
    }

    public async Task ImportFromCdnAsync(
        string ollamaName,
        string? displayName = null,
        IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool registerInCatalog = true)
    {
        // A blank name throws before any folder is created or any download starts.
        ArgumentException.ThrowIfNullOrWhiteSpace(ollamaName);
        _paths.EnsureDirectories();

        // A null or whitespace answer falls back to the app's models folder, so there is always a
        // target.
        var storageRoot = await _modelManagement.GetDefaultStoragePathAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(storageRoot))
        {
            storageRoot = _paths.ModelsDir;
        }

        Directory.CreateDirectory(storageRoot);

        var cacheDir = Path.Combine(_paths.DataRoot, "cache", "cdn-models");
        Directory.CreateDirectory(cacheDir);
        // The download reports its own progress through the same sink; the returned path is the
        // archive extracted below.
        var tarPath = await _acquire.DownloadModelTarAsync(ollamaName, cacheDir, progress, cancellationToken)
            .ConfigureAwait(false);

        // With no file at the returned path the size is 0, and every later report carries a null
        // total instead of 0. For a 3,000,000,000-byte archive, each later phase reports
        // 3,000,000,000 of 3,000,000,000.
        var tarBytes = File.Exists(tarPath) ? new FileInfo(tarPath).Length : 0L;
        progress?.Report(new AcquireProgress
        {
            Phase = "extract",
            ComponentId = ollamaName,
            BytesReceived = tarBytes,
            TotalBytes = tarBytes > 0 ? tarBytes : null,
            Message = "正在解压模型包…"
        });

        // 解压到 data 下的临时目录再合并：首次部署目标目录常不存在，直接解压会失败。
        var staging = Path.Combine(_paths.DataRoot, "cache", "cdn-staging", "model-" + Guid.NewGuid().ToString("N"));
        // The GUID name gives each import its own staging folder, so concurrent imports do not mix
        // files.
        Directory.CreateDirectory(staging);
        try
        {
            // The token only prevents the work from starting; once extraction begins it runs to
            // the end, and overwriteFiles lets a repeated entry replace an earlier one.
            await Task.Run(() => TarFile.ExtractToDirectory(tarPath, staging, overwriteFiles: true), cancellationToken)
                .ConfigureAwait(false);

            progress?.Report(new AcquireProgress
            {
                Phase = "import",
                ComponentId = ollamaName,
                BytesReceived = tarBytes,
                TotalBytes = tarBytes > 0 ? tarBytes : null,
                Message = "正在导入到本机…"
            });

            // Throws InvalidDataException when no manifests or blobs folder is found, which skips
            // registration but still reaches the cleanup in finally.
            await Task.Run(() => MergeIntoModelsDir(staging, storageRoot), cancellationToken)
                .ConfigureAwait(false);

            // Both paths are made absolute, stripped of trailing separators and compared
            // case-insensitively, so C:\Models\ and c:\models count as one folder and are not
            // copied twice.
            if (!string.Equals(
                    Path.GetFullPath(storageRoot).TrimEnd('\\', '/'),
                    Path.GetFullPath(_paths.ModelsDir).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.CreateDirectory(_paths.ModelsDir);
                    await Task.Run(() => MergeIntoModelsDir(staging, _paths.ModelsDir), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception mirrorEx)
                {
                    _logger.LogDebug(mirrorEx, "Mirror merge into ModelsDir skipped");
                }
            }

            // Skipping registration leaves the files on disk without a catalog entry and goes
            // straight to the complete phase.
            if (!registerInCatalog)
            {
                progress?.Report(new AcquireProgress
                {
                    Phase = "complete",
                    ComponentId = ollamaName,
                    BytesReceived = tarBytes,
                    TotalBytes = tarBytes > 0 ? tarBytes : null,
                    Message = "模型已安装完成"
                });
                _logger.LogInformation(
                    "CDN model blobs imported {Name} into {Dir} (catalog skipped)",
                    ollamaName,
                    storageRoot);
            }
            else
            {
                progress?.Report(new AcquireProgress
                {
                    Phase = "register",
                    ComponentId = ollamaName,
                    BytesReceived = tarBytes,
                    TotalBytes = tarBytes > 0 ? tarBytes : null,
                    Message = "正在完成配置…"
                });
                // The archive size is passed as the model size; a false result becomes an
                // exception even though the files are already merged into place.
                var ok = await _modelManagement.FinalizeLocalModelRegistrationAsync(
                        ollamaName,
                        displayName,
                        tarBytes,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!ok)
                {
                    throw new InvalidOperationException("模型已解压但配置登记失败: " + ollamaName);
                }

                progress?.Report(new AcquireProgress
                {
                    Phase = "complete",
                    ComponentId = ollamaName,
                    BytesReceived = tarBytes,
                    TotalBytes = tarBytes > 0 ? tarBytes : null,
                    Message = "模型已安装完成"
                });

                _logger.LogInformation(
                    "CDN model imported {Name} into {Dir} (registered={Ok})",
                    ollamaName,
                    storageRoot,
                    ok);
            }
        }
        finally
        {
            try
            {
                // Cleanup errors are logged and swallowed so they never replace the import's own
                // result or exception.
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch (Exception cleanupEx)
            {
                _logger.LogDebug(cleanupEx, "Model staging cleanup skipped");
            }
        }
    }

    /// <summary>
    /// A tree missing from the archive is skipped; only when neither manifests nor blobs can be
    /// located does this throw.
    /// </summary>
    internal static void MergeIntoModelsDir(string extractedRoot, string modelsDir)
    {
        Directory.CreateDirectory(modelsDir);
        var modelsRoot = ResolveOllamaModelsRoot(extractedRoot);
        if (modelsRoot is null)
        {
            throw new InvalidDataException("模型 tar 中未找到 manifests/blobs 目录结构");
        }

        foreach (var child in new[] { "manifests", "blobs" })
        {
            var sourceChild = Path.Combine(modelsRoot, child);
            if (!Directory.Exists(sourceChild))
            {
                continue;
            }

            var destChild = Path.Combine(modelsDir, child);
            CopyDirectoryMerge(sourceChild, destChild);
        }
    }

    /// <summary>
    /// Checks, in order, the extracted root, its models subfolder, then each immediate subfolder
    /// and that subfolder's models folder, taking the first that holds manifests or blobs. For an
    /// archive containing pkg/models/blobs the result is staging/pkg/models; a layout nested any
    /// deeper returns null. Subfolders are tried in the order the file system lists them.
    /// </summary>
    private static string? ResolveOllamaModelsRoot(string extractedRoot)
    {
        if (Directory.Exists(Path.Combine(extractedRoot, "blobs")) ||
            Directory.Exists(Path.Combine(extractedRoot, "manifests")))
        {
            return extractedRoot;
        }

        var underModels = Path.Combine(extractedRoot, "models");
        if (Directory.Exists(Path.Combine(underModels, "blobs")) ||
            Directory.Exists(Path.Combine(underModels, "manifests")))
        {
            return underModels;
        }

        foreach (var child in Directory.EnumerateDirectories(extractedRoot))
        {
            if (Directory.Exists(Path.Combine(child, "blobs")) ||
                Directory.Exists(Path.Combine(child, "manifests")))
            {
                return child;
            }

            var nested = Path.Combine(child, "models");
            if (Directory.Exists(Path.Combine(nested, "blobs")) ||
                Directory.Exists(Path.Combine(nested, "manifests")))
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies every file recursively, recreating subfolders and overwriting same-named files; files
    /// already in destDir that the source lacks are left in place, so earlier models stay
    /// installed.
    /// </summary>
    private static void CopyDirectoryMerge(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var destFile = Path.Combine(destDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            File.Copy(file, destFile, overwrite: true);
        }
    }
}
