/*
 * Makes sure the embedding model used for intent matching is stored locally. EnsureAsync reads the
 * IntentVector options, resolves a models directory and looks there for an Ollama-style manifest.
 * Only when it is missing does it import the model from the CDN through the import service. It
 * then checks both the resolved directory and the data-paths models directory. The outcome is a
 * record of readiness plus a user-facing message: cancellation propagates, while other import
 * errors are logged and reported as not ready.
 */
using Sydario.App.Configuration;
using Sydario.AssetDistribution.Models;
using Sydario.IntelligentRouting.IntentVector;
using Sydario.ModelManagement.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Sydario.App.Services;

/// <summary>
/// 启动后台：确保近义匹配 embedding 模型已在本机（离线包未内置则走 CDN）。
/// 引擎侧每次 EmbedAsync 仍会重新 FindManifest，故导入成功后可立即生效而不必重启应用。
/// </summary>
public interface IIntentEmbeddingModelBootstrap
{
    Task<IntentEmbeddingEnsureResult> EnsureAsync(
        System.IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// 模型确保结果（用于 UX 与日志）。
/// </summary>
public sealed record IntentEmbeddingEnsureResult(bool Ready, string Message);

public sealed class IntentEmbeddingModelBootstrap : IIntentEmbeddingModelBootstrap
{
    private readonly ICdnModelImportService _import;
    private readonly IModelManagementService _models;
    private readonly ISydarioDataPaths _paths;
    private readonly IConfiguration _configuration;
    private readonly ILogger<IntentEmbeddingModelBootstrap> _logger;

    public IntentEmbeddingModelBootstrap(
        ICdnModelImportService import,
        IModelManagementService models,
        ISydarioDataPaths paths,
        IConfiguration configuration,
        ILogger<IntentEmbeddingModelBootstrap> logger)
    {
        _import = import;
        _models = models;
        _paths = paths;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<IntentEmbeddingEnsureResult> EnsureAsync(
        System.IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // When the feature is disabled the result is Ready=true with a not-enabled message, and no
        // directory is resolved and no download is attempted.
        var opts = IntentVectorOptions.From(_configuration);
        if (!opts.Enabled)
        {
            _logger.LogInformation("Intent embedding model skipped: IntentVector.Enabled=false");
            return new IntentEmbeddingEnsureResult(true, "近义匹配未启用");
        }

        var ollamaName = "nomic-embed-text";
        var modelsDir = await ResolveModelsDirAsync().ConfigureAwait(false);

        // 1) 已在任一 Ollama 清单目录：直接就绪（离线包 data/models 或默认存储）
        if (IsPresent(modelsDir, ollamaName))
        {
            _logger.LogInformation("Intent embedding model already present at {Dir}", modelsDir);
            return new IntentEmbeddingEnsureResult(true, "已在本地，用于理解相近说法");
        }

        // 2) 未找到：同步 CDN 导入（小模型）。失败时静默降级引擎内置词典。
        try
        {
            // A download-phase report is sent before the import starts. With no progress sink,
            // nothing is reported.
            progress?.Report(new AcquireProgress
            {
                Phase = "download",
                Message = "正在下载对话理解模型…"
            });

            await _import.ImportFromCdnAsync(
                ollamaName,
                progress: progress,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // 导入默认写入数据目录被重定向后的 models 路径；查默认存储 + data/models 两处
            if (!IsPresent(modelsDir, ollamaName) && !IsPresent(_paths.ModelsDir, ollamaName))
            {
                // The import returned but neither directory holds a manifest. This yields
                // Ready=false instead of throwing.
                _logger.LogWarning(
                    "Intent embedding import finished but manifest was not found under {Dir}",
                    modelsDir);
                return new IntentEmbeddingEnsureResult(false, "模型文件未就绪，相近说法将走普通对话");
            }

            _logger.LogInformation("Intent embedding model imported: {Name}", ollamaName);
            return new IntentEmbeddingEnsureResult(true, "已就绪，用于理解相近说法");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a not-ready result, so the caller
            // sees the token's cancellation.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes Ready=false with a message, and the exception goes only to
            // the log.
            _logger.LogWarning(ex, "Intent embedding model import failed");
            return new IntentEmbeddingEnsureResult(false, "暂不可用，相近说法将走普通对话");
        }
    }

    /// <summary>
    /// 在给定 models 根目录下查找 manifest：registry.ollama.ai/library/{tag}/{name}。
    /// </summary>
    internal static bool IsPresent(string modelsDir, string ollamaName)
    {
        // Blank arguments or a missing directory count as not present.
        if (string.IsNullOrWhiteSpace(modelsDir) || string.IsNullOrWhiteSpace(ollamaName))
            return false;

        if (!Directory.Exists(modelsDir))
            return false;

        var libraryRoot = Path.Combine(modelsDir, "manifests", "registry.ollama.ai", "library");
        var spec = ollamaName.Trim();
        // A tagged name splits at its first colon: "name:tag" checks library/name/tag, and "a:b:c"
        // checks library/a/b:c.
        if (spec.Contains(':', StringComparison.Ordinal))
        {
            var parts = spec.Split(':', 2);
            var slugPath = Path.Combine(libraryRoot, parts[0], parts[1]);
            return File.Exists(slugPath);
        }

        // Without a tag, "nomic-embed-text" matches a file at library/nomic-embed-text/latest, or
        // a file named library/nomic-embed-text itself.
        var latest = Path.Combine(libraryRoot, spec, "latest");
        return File.Exists(latest) || File.Exists(Path.Combine(libraryRoot, spec));
    }

    /// <summary>
    /// Uses the model manager's default storage path when it is non-blank, creating it so the
    /// presence check and the import find a directory. If that lookup throws or returns blank, the
    /// data-paths directories are ensured and ModelsDir is returned.
    /// </summary>
    private async Task<string> ResolveModelsDirAsync()
    {
        try
        {
            var def = await _models.GetDefaultStoragePathAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(def))
            {
                Directory.CreateDirectory(def);
                return def;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Default model storage path unavailable; using data models dir");
        }

        _paths.EnsureDirectories();
        return _paths.ModelsDir;
    }
}
