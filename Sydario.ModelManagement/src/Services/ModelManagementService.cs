/*
 * Manages local models on top of an Ollama service. It resolves a storage root, runs downloads
 * through Ollama while tracking a status and a cancellation source per name, and keeps the saved
 * model configurations in step with what Ollama and the disk report. The root in
 * _defaultStoragePath is set by a background task started in the constructor.
 * GetDefaultStoragePathAsync, FinalizeLocalModelRegistrationAsync and
 * HealIncompleteInstallRecordsAsync run that resolution again when the root is still empty, while
 * the other methods read it as it stands. Most public methods accept either the Ollama name or the
 * display name, and manifest files are looked for under manifests/registry.ollama.ai/library, with
 * the model tag turned into a subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.ModelManagement.Models;
using Sydario.ModelManagement.Interfaces;
using WslContainerd.Ollama;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelManagement.Services
{
    /// <summary>
    /// 模型管理服务实现类
    /// 提供模型生命周期管理、下载、存储、配置等功能
    /// </summary>
    public class ModelManagementService : IModelManagementService
    {
        /// <summary>
        /// Only the logger is null-checked in the constructor; the other four services are stored
        /// exactly as given.
        /// </summary>
        private readonly IModelConfigurationService _configurationService;
        private readonly IModelIntegrityService _integrityService;
        private readonly IOllamaService _ollamaService;
        private readonly IUserPreferencesService _userPreferencesService;
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Guards both dictionaries below. Every read and write of them in this class happens
        /// inside a lock on this object, but the ModelDownloadStatus instances they hold are
        /// updated outside it.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Maps the name passed to DownloadModelAsync to its status object. Entries stay after a
        /// download ends, so GetDownloadStatusAsync keeps reporting Completed, Failed or Cancelled
        /// until DeleteModelAsync or CleanupIncompleteDownloadAsync removes them.
        /// </summary>
        private readonly Dictionary<string, ModelDownloadStatus> _downloadStatuses;
        /// <summary>
        /// Holds the linked cancellation source of a running download. DownloadModelAsync disposes
        /// and removes its entry in its finally block, so an entry lasts at most as long as the
        /// download.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _downloadCancellationTokens;
        /// <summary>
        /// Stays empty until the constructor's background initialization assigns it, so a method
        /// that reads it directly before then sees an empty string.
        /// </summary>
        private string _defaultStoragePath = string.Empty;

        /// <summary>
        /// 初始化模型管理服务
        /// </summary>
        public ModelManagementService(
            IModelConfigurationService configurationService,
            IModelIntegrityService integrityService,
            IOllamaService ollamaService,
            IUserPreferencesService userPreferencesService,
            IWslContainerdLogger logger)
        {
            _configurationService = configurationService;
            _integrityService = integrityService;
            _ollamaService = ollamaService;
            _userPreferencesService = userPreferencesService;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _downloadStatuses = new Dictionary<string, ModelDownloadStatus>();
            _downloadCancellationTokens = new Dictionary<string, CancellationTokenSource>();

            // Resolution runs on the thread pool without being awaited, so construction does not
            // wait on the preferences service. Its failures are only logged, and the root may
            // still be empty when the first public method runs.
            _ = Task.Run(async () =>
            {
                try
                {
                    await InitializeDefaultStoragePathAsync();
                }
                catch (Exception ex)
                {
                    // Reached only when the fallback inside InitializeDefaultStoragePathAsync
                    // throws, because that method catches everything else itself.
                    _logger.LogError(ex, "异步初始化存储路径失败");
                }
            });
        }

        /// <summary>
        /// Resolves the storage root in a fixed order: SYDARIO_MODELS_DIR or exe/data/models as the
        /// canonical folder, then the saved preference, with a one-time switch away from an empty
        /// legacy LocalModels folder; on any exception it falls back to exe/data/models without
        /// saving that to preferences.
        /// </summary>
        private async Task InitializeDefaultStoragePathAsync()
        {
            try
            {
                // A whitespace-only variable counts as unset. A set value is trimmed and made
                // absolute, and a relative value resolves against the current working directory.
                var envDir = Environment.GetEnvironmentVariable("SYDARIO_MODELS_DIR");
                var canonical = !string.IsNullOrWhiteSpace(envDir)
                    ? Path.GetFullPath(envDir.Trim())
                    : Path.Combine(AppContext.BaseDirectory, "data", "models");

                // Created before preferences are read, so the canonical folder exists even when a
                // different saved path ends up being used.
                Directory.CreateDirectory(canonical);

                var userPreferences = await _userPreferencesService.GetUserPreferencesAsync();
                // A missing or whitespace-only preference becomes the empty string and takes the
                // first branch below, which saves the canonical folder.
                var saved = userPreferences.DefaultStoragePath?.Trim() ?? "";

                // 用户从未指定存储路径时，始终使用便携目录 exe/data/models，避免依赖 %LOCALAPPDATA%
                if (string.IsNullOrEmpty(saved))
                {
                    _defaultStoragePath = canonical;
                    userPreferences.DefaultStoragePath = canonical;
                    await _userPreferencesService.SaveUserPreferencesAsync(userPreferences);
                    return;
                }

                // 旧版默认是「工作目录」下的 LocalModels，而安装器全量 seed 是 exe 下 data\models；
                // 若偏好仍是空的 LocalModels、且清单在 canonical，自动改回 canonical
                if (!PathsEqual(saved, canonical)
                    && IsLegacyLocalModelsPath(saved)
                    && !DirectoryHasModelPayload(saved)
                    && DirectoryHasModelPayload(canonical))
                {
                    // For example, a saved ...\LocalModels with no entries in manifests or blobs,
                    // together with a canonical <exe>\data\models that does hold manifests,
                    // switches to the canonical folder. A LocalModels folder that already has
                    // blobs is kept.
                    _logger.LogInformation(
                        "模型存储从空的 LocalModels 切换到 data/models: {Old} → {New}", saved, canonical);
                    _defaultStoragePath = canonical;
                    userPreferences.DefaultStoragePath = canonical;
                    await _userPreferencesService.SaveUserPreferencesAsync(userPreferences);
                    return;
                }

                // Any other saved path is used as stored, without GetFullPath, and created if
                // missing; it is not written back to preferences.
                _defaultStoragePath = saved;
                Directory.CreateDirectory(_defaultStoragePath);
            }
            catch (Exception ex)
            {
                // This fallback ignores SYDARIO_MODELS_DIR and is not persisted, so the next start
                // tries the saved preference again.
                _defaultStoragePath = Path.Combine(AppContext.BaseDirectory, "data", "models");
                // If this CreateDirectory throws, the exception leaves the method and reaches the
                // constructor's task, which only logs it. The root has already been assigned by
                // then.
                Directory.CreateDirectory(_defaultStoragePath);
                _logger.LogWarning("初始化存储路径时出现异常，使用备用路径: {Exception}", ex.Message);
            }
        }

        /// <summary>
        /// Both paths are made absolute, trailing separators are trimmed and the results compared
        /// ignoring case, so C:\Data\Models\ and c:\data\models are equal. An invalid path throws
        /// from GetFullPath instead of returning false.
        /// </summary>
        private static bool PathsEqual(string a, string b)
        {
            var fa = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fb = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the last path segment is checked, ignoring case. Trailing separators are trimmed
        /// first so that ...\LocalModels\ still yields LocalModels. The path does not need to
        /// exist.
        /// </summary>
        private static bool IsLegacyLocalModelsPath(string path)
        {
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var leaf = Path.GetFileName(trimmed);
            return string.Equals(leaf, "LocalModels", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A folder counts as holding models when manifests or blobs has at least one entry of any
        /// kind. A missing root, both subfolders missing or empty, or any I/O error gives false.
        /// </summary>
        private static bool DirectoryHasModelPayload(string root)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    return false;
                }
                var manifests = Path.Combine(root, "manifests");
                var blobs = Path.Combine(root, "blobs");
                return (Directory.Exists(manifests) && Directory.EnumerateFileSystemEntries(manifests).Any())
                       || (Directory.Exists(blobs) && Directory.EnumerateFileSystemEntries(blobs).Any());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 下载模型
        /// </summary>
        public async Task<bool> DownloadModelAsync(
            string modelName, 
            IProgress<DownloadProgressInfo>? progress = null, 
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Matches either the Ollama name or the display name. The status dictionaries
                // below are keyed by modelName as passed, not by config.OllamaName, so a download
                // started by display name and one started by Ollama name get separate entries.
                var config = await FindConfigurationByDisplayNameAsync(modelName);
                if (config == null)
                {
                    throw new InvalidOperationException($"模型配置不存在: {modelName}");
                }

                lock (_lockObject)
                {
                    // Only a status still in Downloading blocks a new start. Completed, Failed or
                    // Cancelled entries for the name are replaced below.
                    if (_downloadStatuses.ContainsKey(modelName) && 
                        _downloadStatuses[modelName].State == DownloadState.Downloading)
                    {
                        throw new InvalidOperationException($"模型 {modelName} 正在下载中");
                    }
                }

                // This object replaces any earlier status for the name. The progress callback and
                // the result branches below all update this same instance, and
                // GetDownloadStatusAsync hands out that instance too.
                var downloadStatus = new ModelDownloadStatus
                {
                    ModelName = modelName,
                    State = DownloadState.Downloading,
                    StartTime = DateTime.UtcNow,
                    Progress = 0
                };

                // Linked to the caller's token, so the caller, CancelDownloadAsync and
                // DeleteModelAsync can each cancel the download. The finally block below disposes
                // it.
                var downloadCancellationTokenSource = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken);

                lock (_lockObject)
                {
                    _downloadStatuses[modelName] = downloadStatus;
                    _downloadCancellationTokens[modelName] = downloadCancellationTokenSource;
                }

                try
                {
                    // The token is also passed to Task.Run, so a source that is cancelled before
                    // the task starts makes the await throw OperationCanceledException. The catch
                    // below records that as Cancelled.
                    var downloadTask = Task.Run(async () =>
                    {
                        // Copies each Ollama report into the shared status, including intermediate
                        // states, and stores the error text only on failure reports. The same
                        // report object is then forwarded to the caller's IProgress, if there is
                        // one.
                        void progressReporter(DownloadProgressInfo progressInfo)
                        {
                            downloadStatus.Progress = progressInfo.ProgressPercentage;
                            downloadStatus.State = progressInfo.State;
                            
                            if (progressInfo.IsFailed)
                            {
                                downloadStatus.ErrorMessage = progressInfo.ErrorMessage;
                            }

                            progress?.Report(progressInfo);
                        }

                        return await _ollamaService.DownloadModelAsync(
                            config.OllamaName,
                            progressReporter,
                            downloadCancellationTokenSource.Token);
                    }, downloadCancellationTokenSource.Token);

                    var success = await downloadTask;

                    if (success)
                    {
                        // 下载后 manifest 在 Ollama 侧异步写入 / 或与当前 storage path 同根；
                        // 不应直接用 _defaultStoragePath + relativeManifest 断言必在磁盘上存在
                        var relativeManifest = Path.Combine("manifests", "registry.ollama.ai", "library",
                            config.OllamaName.Replace(":", Path.DirectorySeparatorChar.ToString()));
                        // For OllamaName qwen2:7b on Windows, the relative path is
                        // manifests\registry.ollama.ai\library\qwen2\7b. The wait polls every
                        // candidate root for that file for about two seconds.
                        var manifestPath = await WaitForManifestFileAsync(relativeManifest, downloadCancellationTokenSource.Token)
                            .ConfigureAwait(false);

                        // When no manifest appeared, StoragePath falls back to the expected path
                        // under the current root even though the file was not found, and the
                        // digest step below is skipped.
                        config.StoragePath = manifestPath ?? Path.Combine(_defaultStoragePath, relativeManifest);
                        config.DownloadedAt = DateTime.UtcNow;
                        // Set to Unknown so the saved record carries no verdict from a previous
                        // copy of the model; verification decides the status later.
                        config.IntegrityStatus = ModelIntegrityStatus.Unknown;
                        
                        // A null result leaves FileSize unchanged. An exception here lands in the
                        // inner catch and marks the whole download Failed, even though Ollama
                        // finished.
                        var modelInfo = await _ollamaService.GetModelInfoAsync(config.OllamaName);
                        if (modelInfo != null)
                        {
                            config.FileSize = ParseModelSize(modelInfo.Size);
                        }

                        if (!string.IsNullOrEmpty(manifestPath))
                        {
                            // The digest is taken over the manifest file that was found on disk.
                            // An empty result is not treated as an error and leaves any earlier
                            // IntegrityDigest in place.
                            var computedDigest = await _integrityService.CalculateModelDigestAsync(
                                manifestPath,
                                DigestAlgorithm.SHA256);
                            
                            if (!string.IsNullOrEmpty(computedDigest))
                            {
                                config.IntegrityDigest = computedDigest;
                                _logger.LogInformation($"模型 {config.Name} 下载完成，已计算完整性摘要: {computedDigest}");
                            }
                            else
                            {
                                _logger.LogWarning($"模型 {config.Name} 下载完成，但未能计算完整性摘要（将在后续验证时重试）");
                            }
                        }
                        else
                        {
                            _logger.LogWarning(
                                $"模型 {config.Name} 已由 Ollama 下载成功，但本地尚未找到 manifest 文件（{relativeManifest}）；跳过摘要计算");
                        }

                        // The configuration is saved before the status turns Completed, so a save
                        // exception lands in the catch below and records the download as Failed.
                        await _configurationService.SaveConfigurationAsync(config);

                        downloadStatus.State = DownloadState.Completed;
                        downloadStatus.Progress = 100;
                        downloadStatus.EstimatedCompletionTime = DateTime.UtcNow;
                        return true;
                    }
                    else
                    {
                        // Ollama returned false without throwing, so there is no exception text
                        // and a fixed message is stored instead.
                        downloadStatus.State = DownloadState.Failed;
                        downloadStatus.ErrorMessage = "Ollama 下载失败";
                        return false;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Covers cancellation from the caller's token, CancelDownloadAsync,
                    // DeleteModelAsync or the manifest wait, including the TaskCanceledException
                    // thrown by Task.Delay.
                    downloadStatus.State = DownloadState.Cancelled;
                    downloadStatus.ErrorMessage = "下载已取消";
                    return false;
                }
                catch (Exception ex)
                {
                    downloadStatus.State = DownloadState.Failed;
                    downloadStatus.ErrorMessage = $"下载失败: {ex.Message}";
                    return false;
                }
                finally
                {
                    // Runs on every exit from the inner try. The source is looked up by name, so
                    // if DeleteModelAsync has already disposed and removed it, nothing happens
                    // here.
                    lock (_lockObject)
                    {
                        if (_downloadCancellationTokens.TryGetValue(modelName, out var tokenSource))
                        {
                            tokenSource.Dispose();
                            _downloadCancellationTokens.Remove(modelName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures before or outside the inner try, such as a missing
                // configuration or a duplicate download; these are rethrown, unlike the failures
                // handled inside. A download still running keeps its status.
                lock (_lockObject)
                {
                    if (_downloadStatuses.TryGetValue(modelName, out var status) && status.State != DownloadState.Downloading)
                    {
                        status.State = DownloadState.Failed;
                        status.ErrorMessage = ex.Message;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// 删除模型
        /// </summary>
        public async Task<bool> DeleteModelAsync(string modelName)
        {
            try
            {
                // Null becomes empty and surrounding spaces are removed before the lookup, so "
                // llama3 " still matches a record named llama3.
                var requestName = (modelName ?? string.Empty).Trim();
                var config = await FindConfigurationByDisplayNameAsync(requestName);
                // When no configuration matches, the trimmed request itself is used as the Ollama
                // name, so a model that Ollama knows but the configurations do not can still be
                // deleted.
                var ollamaName = config?.OllamaName;
                if (string.IsNullOrWhiteSpace(ollamaName))
                {
                    ollamaName = requestName;
                }

                if (string.IsNullOrWhiteSpace(ollamaName))
                {
                    _logger.LogWarning("删除模型失败：未提供有效模型名");
                    throw new InvalidOperationException("未提供有效模型名");
                }

                // Ollama 若已不认识该名字（manifest 损坏/名字改过），依旧必须清掉本地偏好列表项，否则仪表盘
                // 会一直显示「未下载」还带着死配置。
                var presentInOllama = false;
                try
                {
                    presentInOllama = await _ollamaService.IsModelDownloadedAsync(ollamaName);
                }
                catch (Exception checkEx)
                {
                    _logger.LogWarning("检查 Ollama 是否存在模型 {Model} 失败，将继续清理本地配置: {Error}", ollamaName, checkEx.Message);
                }

                // If the existence check threw, presentInOllama stays false and the Ollama side
                // counts as deleted without any call to Ollama.
                var ollamaDeleted = !presentInOllama;
                if (presentInOllama)
                {
                    ollamaDeleted = await _ollamaService.DeleteModelAsync(ollamaName);
                    if (!ollamaDeleted)
                    {
                        _logger.LogError("Ollama 删除模型失败: {Model}（本地配置仍会尝试清理，以便去掉「文件缺失」僵尸项）", ollamaName);
                    }
                }
                else
                {
                    _logger.LogInformation("模型 {Model} 在 Ollama 中不存在或已损坏，跳过远端删除，仅清理本地列表/配置", ollamaName);
                }

                var configDeleted = false;
                if (config != null)
                {
                    // The configuration is removed by its Ollama name first. If that removes
                    // nothing and the caller used a different name, the requested name is tried as
                    // a second key.
                    configDeleted = await _configurationService.DeleteConfigurationAsync(config.OllamaName);
                    if (!configDeleted
                        && !string.IsNullOrEmpty(requestName)
                        && !string.Equals(config.OllamaName, requestName, StringComparison.OrdinalIgnoreCase))
                    {
                        configDeleted = await _configurationService.DeleteConfigurationAsync(requestName);
                    }
                }
                else
                {
                    configDeleted = await _configurationService.DeleteConfigurationAsync(ollamaName);
                    if (!configDeleted
                        && !string.IsNullOrEmpty(requestName)
                        && !string.Equals(ollamaName, requestName, StringComparison.OrdinalIgnoreCase))
                    {
                        configDeleted = await _configurationService.DeleteConfigurationAsync(requestName);
                    }
                }

                // 兜底：Ollama 顶不动或 manifest 损坏时，顺着 manifest 路径强删残留 manifest 文件，
                // 确保下次扫描不会再被当成「已安装但文件缺失」展示
                TryCleanupOrphanManifest(ollamaName);

                // Status entries are removed under both names because DownloadModelAsync keys them
                // by whatever name its caller used.
                lock (_lockObject)
                {
                    if (!string.IsNullOrEmpty(requestName))
                    {
                        _downloadStatuses.Remove(requestName);
                    }
                    _downloadStatuses.Remove(ollamaName);

                    // The token source may be stored under the requested display name or the
                    // Ollama name, so both keys are checked and both removed; an in-progress
                    // download is cancelled before its source is disposed.
                    if ((!string.IsNullOrEmpty(requestName) && _downloadCancellationTokens.TryGetValue(requestName, out var cts))
                        || _downloadCancellationTokens.TryGetValue(ollamaName, out cts))
                    {
                        // Cancelling makes a running download's await throw and end through its
                        // cancellation path. Its finally block then finds the entry gone and does
                        // not dispose the source a second time.
                        cts.Cancel();
                        cts.Dispose();
                        if (!string.IsNullOrEmpty(requestName))
                        {
                            _downloadCancellationTokens.Remove(requestName);
                        }
                        _downloadCancellationTokens.Remove(ollamaName);
                    }
                }

                // Because a model absent from Ollama counts as deleted, false is returned only
                // when Ollama held the model, refused to delete it, and no configuration was
                // removed.
                if (configDeleted || ollamaDeleted)
                {
                    _logger.LogInformation("模型删除完成: {Model}, ollamaDeleted={OllamaDeleted}, configRemoved={ConfigRemoved}, wasInOllama={WasInOllama}",
                        ollamaName, ollamaDeleted, configDeleted, presentInOllama);
                    return true;
                }

                _logger.LogError("删除模型失败: {Model}（Ollama 与本地配置均未能移除）", ollamaName);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除模型异常: {Model}", modelName);
                // Every failure, including the empty-name case above, is logged and rethrown
                // wrapped in InvalidOperationException, so callers get exceptions rather than
                // false for errors.
                throw new InvalidOperationException($"删除模型失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 清理未完成的下载：尽力删除 Ollama 侧残留、清空本地 StoragePath/大小，
        /// 但保留用户偏好，方便「下载推荐」里灰显按钮可用时直接续下。
        /// </summary>
        public async Task<bool> CleanupIncompleteDownloadAsync(string modelName)
        {
            // Unlike DeleteModelAsync, the configuration record is kept and only its download
            // fields are cleared, and any error gives false instead of throwing.
            try
            {
                var requestName = (modelName ?? string.Empty).Trim();
                var config = await FindConfigurationByDisplayNameAsync(requestName);
                var ollamaName = config?.OllamaName;
                if (string.IsNullOrWhiteSpace(ollamaName))
                {
                    ollamaName = requestName;
                }

                if (string.IsNullOrWhiteSpace(ollamaName))
                {
                    _logger.LogWarning("清理未完成下载失败：未提供有效模型名");
                    return false;
                }

                try
                {
                    // Ollama is asked to delete in both branches. When Ollama does not report the
                    // model, the delete is still attempted and its failure is only logged at debug
                    // level.
                    if (await _ollamaService.IsModelDownloadedAsync(ollamaName))
                    {
                        var removed = await _ollamaService.DeleteModelAsync(ollamaName);
                        _logger.LogInformation("清理未完成下载：Ollama 删除 {Model} => {Ok}", ollamaName, removed);
                    }
                    else
                    {
                        try
                        {
                            await _ollamaService.DeleteModelAsync(ollamaName);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug("清理未完成下载：Ollama delete（可能本就不存在）{Model}: {Error}",
                                ollamaName, ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches exceptions from the existence check or the first delete; the local
                    // cleanup below still runs.
                    _logger.LogWarning("清理未完成下载：访问 Ollama 失败 {Model}: {Error}",
                        ollamaName, ex.Message);
                }

                TryCleanupOrphanManifest(ollamaName);

                // Clears every field that records a download or a verification and keeps identity
                // fields such as Name, OllamaName and IsRecommended. The record remains but no
                // longer carries download data.
                if (config != null)
                {
                    config.StoragePath = string.Empty;
                    config.FileSize = 0;
                    config.DownloadedAt = null;
                    config.IntegrityDigest = null;
                    config.IntegrityStatus = ModelIntegrityStatus.Unknown;
                    config.LastVerifiedAt = null;
                    config.UpdatedAt = DateTime.UtcNow;
                    await _configurationService.SaveConfigurationAsync(config);
                }

                // Status and cancellation source are removed under both the requested and the
                // Ollama name, in the same way as in DeleteModelAsync.
                lock (_lockObject)
                {
                    if (!string.IsNullOrEmpty(requestName))
                    {
                        _downloadStatuses.Remove(requestName);
                    }
                    _downloadStatuses.Remove(ollamaName);

                    if ((!string.IsNullOrEmpty(requestName) && _downloadCancellationTokens.TryGetValue(requestName, out var cts))
                        || _downloadCancellationTokens.TryGetValue(ollamaName, out cts))
                    {
                        cts.Cancel();
                        cts.Dispose();
                        if (!string.IsNullOrEmpty(requestName))
                        {
                            _downloadCancellationTokens.Remove(requestName);
                        }
                        _downloadCancellationTokens.Remove(ollamaName);
                    }
                }

                _logger.LogInformation("未完成下载已清理（配置保留）: {Model}, recommended={Recommended}",
                    ollamaName, config?.IsRecommended ?? false);
                // Returns true even when the Ollama delete failed, because those failures are only
                // logged above.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "清理未完成下载异常: {Model}", modelName);
                return false;
            }
        }

        /// <summary>
        /// 顺着 manifests/registry.ollama.ai/library 的相对路径，尝试清理残留 manifest 文件。
        /// 不尝试直接改写 blobs 是为了避免误碰其他共享同一 blob 的模型。
        /// </summary>
        private void TryCleanupOrphanManifest(string ollamaName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ollamaName))
                {
                    return;
                }
                // Without a root the combined path would be relative and resolve against the
                // working directory, so nothing is deleted until the storage root is known.
                if (string.IsNullOrWhiteSpace(_defaultStoragePath))
                {
                    return;
                }

                var relativeManifest = Path.Combine(
                    "manifests", "registry.ollama.ai", "library",
                    ollamaName.Replace(":", Path.DirectorySeparatorChar.ToString()));
                var manifestPath = Path.Combine(_defaultStoragePath, relativeManifest);
                // Only the one manifest file under the current root is removed. Empty name folders
                // stay, and manifests in the other roots that WaitForManifestFileAsync searches
                // are not touched.
                if (File.Exists(manifestPath))
                {
                    File.Delete(manifestPath);
                    _logger.LogInformation("已删除残留 manifest: {Path}", manifestPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("清理残留 manifest 失败: {Model} — {Error}", ollamaName, ex.Message);
            }
        }

        /// <summary>
        /// 获取已安装的模型
        /// </summary>
        public async Task<List<ModelConfiguration>> GetInstalledModelsAsync()
        {
            try
            {
                var configs = await _configurationService.GetAllConfigurationsAsync();
                var installedModels = new List<ModelConfiguration>();

                // Ollama is asked once per configuration, one call after another, and only the
                // records it reports as present are kept. Those records are returned as loaded,
                // with StoragePath filled in where it was empty.
                foreach (var config in configs)
                {
                    if (await _ollamaService.IsModelDownloadedAsync(config.OllamaName))
                    {
                        // Like GetModelAsync, fills StoragePath only when it is empty and leaves a
                        // path set by download or registration alone.
                        if (string.IsNullOrEmpty(config.StoragePath))
                        {
                            // The filled-in path is the Ollama name plus .bin in the storage root,
                            // for example <root>\llama3:8b.bin. It is not checked for existence.
                            config.StoragePath = Path.Combine(_defaultStoragePath, $"{config.OllamaName}.bin");
                            await _configurationService.SaveConfigurationAsync(config);
                        }
                        installedModels.Add(config);
                    }
                }

                return installedModels;
            }
            catch (Exception ex)
            {
                // Any single failure, including one Ollama check, abandons the whole list and
                // throws.
                throw new InvalidOperationException($"获取已安装模型列表失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取指定模型的信息
        /// </summary>
        public async Task<ModelConfiguration?> GetModelAsync(string modelName)
        {
            try
            {
                // The configuration is returned even when Ollama does not have the model; only the
                // StoragePath fill-in depends on Ollama's answer.
                var config = await FindConfigurationByDisplayNameAsync(modelName);
                if (config == null)
                {
                    return null;
                }

                // Fills StoragePath only when it is empty and leaves an existing path alone.
                if (await _ollamaService.IsModelDownloadedAsync(config.OllamaName) && 
                    string.IsNullOrEmpty(config.StoragePath))
                {
                    config.StoragePath = Path.Combine(_defaultStoragePath, $"{config.OllamaName}.bin");
                    await _configurationService.SaveConfigurationAsync(config);
                }

                return config;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"获取模型信息失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 验证模型完整性
        /// </summary>
        public async Task<bool> VerifyModelIntegrityAsync(string modelName)
        {
            try
            {
                // Verification is delegated with the name as passed and runs before the lookup, so
                // it runs even when no configuration matches. In that case the result is only
                // returned, not stored.
                var verificationResult = await _integrityService.VerifyModelIntegrityAsync(modelName);
                
                var config = await FindConfigurationByDisplayNameAsync(modelName);
                if (config != null)
                {
                    config.IntegrityStatus = verificationResult.Status;
                    config.LastVerifiedAt = verificationResult.VerifiedAt;
                    
                    // The digest is recorded only when the check passed and none is stored yet, so
                    // an existing digest is never overwritten here.
                    if (verificationResult.IsValid && 
                        string.IsNullOrEmpty(config.IntegrityDigest) && 
                        !string.IsNullOrEmpty(verificationResult.ActualDigest))
                    {
                        config.IntegrityDigest = verificationResult.ActualDigest;
                        _logger.LogInformation($"更新模型 {modelName} 的完整性摘要: {verificationResult.ActualDigest}");
                    }

                    // Status and verification time are saved on every run, whether or not the
                    // check passed.
                    await _configurationService.SaveConfigurationAsync(config);
                }

                return verificationResult.IsValid;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"验证模型完整性失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 修复模型
        /// </summary>
        public async Task<bool> RepairModelAsync(
            string modelName,
            IProgress<DownloadProgressInfo>? progress = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The delete result is ignored; a delete that finds nothing still lets the
                // re-download go ahead, but a delete exception aborts the repair. The delete also
                // removes the saved configuration, so it is saved again for the download to find.
                var config = await FindConfigurationByDisplayNameAsync(modelName);
                await DeleteModelAsync(modelName);
                if (config != null) await _configurationService.SaveConfigurationAsync(config);
                // Progress reporting and cancellation apply only to the download; the delete above
                // cannot be cancelled.
                return await DownloadModelAsync(modelName, progress, cancellationToken);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"修复模型失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取默认存储路径
        /// </summary>
        public async Task<string> GetDefaultStoragePathAsync()
        {
            // While the constructor's initialization is still pending, or found nothing, the full
            // resolution runs again inline. The root is then non-empty, unless the fallback folder
            // cannot be created, in which case the exception propagates.
            if (string.IsNullOrEmpty(_defaultStoragePath))
            {
                await InitializeDefaultStoragePathAsync();
            }
            return _defaultStoragePath;
        }

        /// <summary>
        /// 在 Ollama 已下载完成但本地配置未落库时（安装器预装或前台退出后台存活），
        /// 按扫描路径补写 StoragePath、FileSize，消除「本地文件缺失」。
        /// </summary>
        public async Task<bool> FinalizeLocalModelRegistrationAsync(
            string ollamaName,
            string? displayName = null,
            long fileSizeHint = 0,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Cancellation is checked once, at entry; the token is not passed to any of the
                // later calls.
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(ollamaName))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(_defaultStoragePath))
                {
                    await InitializeDefaultStoragePathAsync().ConfigureAwait(false);
                }

                var relativeManifest = Path.Combine(
                    "manifests", "registry.ollama.ai", "library",
                    ollamaName.Replace(":", Path.DirectorySeparatorChar.ToString()));

                // Candidate roots are the current storage root, then exe/data/models when that
                // folder differs from it. A manifest placed in the executable's folder is
                // therefore found even after storage has moved elsewhere.
                var roots = new List<string> { _defaultStoragePath };
                var sydarioModels = Path.Combine(AppContext.BaseDirectory, "data", "models");
                if (!roots.Any(r => PathsEqual(r, sydarioModels)))
                {
                    roots.Add(sydarioModels);
                }

                string? manifestPath = null;
                foreach (var root in roots)
                {
                    var candidate = Path.Combine(root, relativeManifest);
                    if (File.Exists(candidate))
                    {
                        manifestPath = candidate;
                        break;
                    }
                }

                // When neither root has the file, the expected path under the current root is
                // stored anyway, so registration still succeeds without a manifest on disk.
                if (manifestPath == null)
                {
                    manifestPath = Path.Combine(_defaultStoragePath, relativeManifest);
                }

                // An exact lookup by Ollama name comes first. The name search follows, using the
                // display name, or the Ollama name when no display name was given. A record found
                // only through the display name has its OllamaName rewritten below.
                var config = await _configurationService.GetConfigurationAsync(ollamaName).ConfigureAwait(false)
                             ?? await FindConfigurationByDisplayNameAsync(displayName ?? ollamaName).ConfigureAwait(false);

                if (config == null)
                {
                    // A missing record is created as a recommended entry, and its display name
                    // falls back to the Ollama name when none was given.
                    config = new ModelConfiguration
                    {
                        Id = Guid.NewGuid().ToString(),
                        OllamaName = ollamaName,
                        Name = string.IsNullOrWhiteSpace(displayName) ? ollamaName : displayName!,
                        CreatedAt = DateTime.UtcNow,
                        IsRecommended = true,
                        Source = "recommended"
                    };
                }

                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    config.Name = displayName!;
                }

                config.OllamaName = ollamaName;
                config.StoragePath = manifestPath;
                config.DownloadedAt = DateTime.UtcNow;
                config.UpdatedAt = DateTime.UtcNow;
                // Only NotFound is reset to Unknown. Other statuses, such as a failed
                // verification, are kept as they were.
                if (config.IntegrityStatus == ModelIntegrityStatus.NotFound)
                {
                    config.IntegrityStatus = ModelIntegrityStatus.Unknown;
                }

                // The size comes from the first source that yields a positive value: the caller's
                // hint, then Ollama's reported size, then the files on disk.
                var size = fileSizeHint;
                if (size <= 0)
                {
                    try
                    {
                        var modelInfo = await _ollamaService.GetModelInfoAsync(ollamaName).ConfigureAwait(false);
                        if (modelInfo != null)
                        {
                            size = ParseModelSize(modelInfo.Size);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug("Finalize: GetModelInfo failed for {Model}: {Error}", ollamaName, ex.Message);
                    }
                }

                if (size <= 0 && File.Exists(manifestPath))
                {
                    try
                    {
                        var manifestDir = Path.GetDirectoryName(manifestPath);
                        // Four levels up from the manifest's folder is the storage root that holds
                        // blobs. For example,
                        // <root>\manifests\registry.ollama.ai\library\llama3\8b has the folder
                        // ...\llama3, and four levels up from that is <root>.
                        var library = Path.GetFullPath(Path.Combine(manifestDir!, "..", "..", "..", ".."));
                        var blobsDir = Path.Combine(library, "blobs");
                        if (Directory.Exists(blobsDir))
                        {
                            // The figure is the total of every file under blobs, with all
                            // subfolders included, not only the files that this manifest lists.
                            size = Directory.EnumerateFiles(blobsDir, "*", SearchOption.AllDirectories)
                                .Sum(f => new FileInfo(f).Length);
                        }
                    }
                    catch
                    {
                        // If walking the folder fails, the manifest's own length is used instead.
                        // An exception from this fallback reaches the outer catch and makes the
                        // method return false.
                        size = new FileInfo(manifestPath).Length;
                    }
                }

                if (size > 0)
                {
                    config.FileSize = size;
                    if (string.IsNullOrWhiteSpace(config.SizeCategory) || config.SizeCategory == "Unknown")
                    {
                        // The category is set only when it is missing or Unknown, using byte
                        // thresholds: under 1 GiB is Small, under 7 GiB Medium, under 30 GiB
                        // Large, and anything larger ExtraLarge. For example, 4.7 GB parses to
                        // 5,046,586,572 bytes, which is Medium.
                        config.SizeCategory = size switch
                        {
                            < 1024L * 1024 * 1024 => "Small",
                            < 7L * 1024 * 1024 * 1024 => "Medium",
                            < 30L * 1024 * 1024 * 1024 => "Large",
                            _ => "ExtraLarge"
                        };
                    }
                }

                var ok = await _configurationService.SaveConfigurationAsync(config).ConfigureAwait(false);
                _logger.LogInformation(
                    "已登记本地模型 {Name} ({Ollama}) path={Path} size={Size}",
                    config.Name, config.OllamaName, config.StoragePath, config.FileSize);
                // Returns the configuration service's save result. Errors anywhere in the method
                // are logged and give false instead of throwing.
                return ok;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FinalizeLocalModelRegistration 失败: {Name}", ollamaName);
                return false;
            }
        }

        /// <summary>
        /// 启动时扫描偏好列表中未标记已安装或路径缺失但 Ollama/磁盘已有文件的记录，自动补登记。
        /// </summary>
        public async Task<int> HealIncompleteInstallRecordsAsync(CancellationToken cancellationToken = default)
        {
            // Counts only records whose registration reported success. A cancellation or other
            // exception stops the loop but keeps the count reached so far.
            var healed = 0;
            try
            {
                if (string.IsNullOrEmpty(_defaultStoragePath))
                {
                    await InitializeDefaultStoragePathAsync().ConfigureAwait(false);
                }

                var configs = await _configurationService.GetAllConfigurationsAsync().ConfigureAwait(false);
                foreach (var config in configs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(config.OllamaName))
                    {
                        continue;
                    }

                    // A record qualifies when it is not installed, has no positive size, or is
                    // marked NotFound. For example, an installed record with FileSize 0 is still
                    // healed.
                    var needsHeal = !config.IsInstalled
                                    || config.FileSize <= 0
                                    || config.IntegrityStatus == ModelIntegrityStatus.NotFound;
                    if (!needsHeal)
                    {
                        continue;
                    }

                    var presentInOllama = false;
                    try
                    {
                        // An Ollama error counts as absent, and the empty catch keeps the scan
                        // going; the disk check below can still qualify the record.
                        presentInOllama = await _ollamaService.IsModelDownloadedAsync(config.OllamaName)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    var relativeManifest = Path.Combine(
                        "manifests", "registry.ollama.ai", "library",
                        config.OllamaName.Replace(":", Path.DirectorySeparatorChar.ToString()));
                    // Checks the same two roots that FinalizeLocalModelRegistrationAsync searches:
                    // the current root and exe/data/models.
                    var onDisk = File.Exists(Path.Combine(_defaultStoragePath, relativeManifest))
                                 || File.Exists(Path.Combine(AppContext.BaseDirectory, "data", "models", relativeManifest));

                    if (!presentInOllama && !onDisk)
                    {
                        continue;
                    }

                    // The stored size is passed as the hint. When it is not positive,
                    // FinalizeLocalModelRegistrationAsync looks the size up itself.
                    if (await FinalizeLocalModelRegistrationAsync(
                            config.OllamaName, config.Name, config.FileSize, cancellationToken)
                        .ConfigureAwait(false))
                    {
                        healed++;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HealIncompleteInstallRecords 中断: {Error}", ex.Message);
            }

            return healed;
        }

        /// <summary>
        /// 设置默认存储路径
        /// </summary>
        public async Task<bool> SetDefaultStoragePathAsync(string path, bool migrateExistingFiles = true)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                // The path is made absolute and created before anything else, so migration and the
                // saved preference both use the same full path.
                path = Path.GetFullPath(path.Trim());
                Directory.CreateDirectory(path);

                var previous = _defaultStoragePath;
                // Migration runs only when requested, when a previous root exists on disk, and
                // when that root differs from the new one, ignoring case and trailing separators.
                if (migrateExistingFiles
                    && !string.IsNullOrEmpty(previous)
                    && Directory.Exists(previous)
                    && !PathsEqual(previous, path))
                {
                    await MigrateModelsAsync(previous, path);
                }

                // The new root takes effect only after migration succeeds. A migration error skips
                // this step and the preference save, leaving the old root in place.
                _defaultStoragePath = path;

                var userPreferences = await _userPreferencesService.GetUserPreferencesAsync();
                userPreferences.DefaultStoragePath = path;
                await _userPreferencesService.SaveUserPreferencesAsync(userPreferences);

                return true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"设置存储路径失败: {ex.Message}", ex);
            }
        }

        private async Task MigrateModelsAsync(string sourcePath, string targetPath)
        {
            try
            {
                var sourceDir = new DirectoryInfo(sourcePath);
                if (!sourceDir.Exists)
                {
                    return;
                }

                // Copies only the *.bin files that sit directly in the source folder. Subfolders
                // such as manifests and blobs are not copied, and the source files are left in
                // place.
                var modelFiles = sourceDir.GetFiles("*.bin", SearchOption.TopDirectoryOnly);
                foreach (var modelFile in modelFiles)
                {
                    var targetFile = Path.Combine(targetPath, modelFile.Name);
                    // A file that already exists in the target is skipped, and its configuration
                    // keeps pointing at the old location.
                    if (!File.Exists(targetFile))
                    {
                        File.Copy(modelFile.FullName, targetFile);
                        
                        var modelName = Path.GetFileNameWithoutExtension(modelFile.Name);
                        // The configuration is looked up by the file name without .bin, which
                        // matches the <OllamaName>.bin paths that GetModelAsync and
                        // GetInstalledModelsAsync assign.
                        var config = await _configurationService.GetConfigurationAsync(modelName);
                        if (config != null)
                        {
                            config.StoragePath = targetFile;
                            await _configurationService.SaveConfigurationAsync(config);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error stops the loop, and files copied before it stay in the target folder.
                throw new InvalidOperationException($"迁移模型文件失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 移动模型到新位置
        /// </summary>
        public async Task<bool> MoveModelAsync(string modelName, string newPath)
        {
            try
            {
                // Uses the configuration service's own lookup rather than the name search, so a
                // display name given here does not go through FindConfigurationByDisplayNameAsync.
                var config = await _configurationService.GetConfigurationAsync(modelName);
                if (config == null || string.IsNullOrEmpty(config.StoragePath))
                {
                    return false;
                }

                // Creates the parent folder of newPath. A newPath with no parent gives an empty
                // string, which CreateDirectory rejects, and the catch wraps that error.
                Directory.CreateDirectory(Path.GetDirectoryName(newPath) ?? string.Empty);

                // A missing source file is not an error; only StoragePath is updated. An existing
                // file at newPath is overwritten.
                if (File.Exists(config.StoragePath))
                {
                    File.Move(config.StoragePath, newPath, overwrite: true);
                }

                config.StoragePath = newPath;
                await _configurationService.SaveConfigurationAsync(config);

                return true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"移动模型失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取模型下载状态
        /// </summary>
        public async Task<ModelDownloadStatus> GetDownloadStatusAsync(string modelName)
        {
            await Task.CompletedTask;
            
            lock (_lockObject)
            {
                // An unknown name gets a new NotStarted object that is not stored. A known name
                // gets the live instance that a running download keeps updating.
                if (!_downloadStatuses.TryGetValue(modelName, out var status))
                {
                    return new ModelDownloadStatus
                    {
                        ModelName = modelName,
                        State = DownloadState.NotStarted
                    };
                }

                return status;
            }
        }

        /// <summary>
        /// 取消下载
        /// </summary>
        public async Task<bool> CancelDownloadAsync(string modelName)
        {
            try
            {
                lock (_lockObject)
                {
                    // Only signals cancellation; disposing and removing the source is left to the
                    // download's finally block. Returns false when no download is running under
                    // that exact name.
                    if (_downloadCancellationTokens.TryGetValue(modelName, out var cancellationTokenSource))
                    {
                        cancellationTokenSource.Cancel();
                        return true;
                    }
                }

                await Task.CompletedTask;
                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"取消下载失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 配置Ollama存储路径
        /// </summary>
        public async Task<bool> ConfigureOllamaStoragePathAsync()
        {
            try
            {
                // Ollama is stopped and then started again with the current root, with a fixed
                // two-second pause between the stop and the start.
                if (await _ollamaService.IsRunningAsync())
                {
                    await _ollamaService.StopAsync();
                    await Task.Delay(2000);
                }

                // Uses _defaultStoragePath as it stands without resolving it first, so the path
                // passed here is empty if initialization has not assigned it yet.
                return await _ollamaService.StartAsync(_defaultStoragePath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"配置Ollama存储路径失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 检查模型是否已下载
        /// </summary>
        public async Task<bool> IsModelDownloadedAsync(string modelName)
        {
            try
            {
                // A name that matches no configuration reports false, even when Ollama has a model
                // under that name.
                var config = await FindConfigurationByDisplayNameAsync(modelName);
                if (config == null)
                {
                    return false;
                }

                return await _ollamaService.IsModelDownloadedAsync(config.OllamaName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"检查模型下载状态失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 等待 Ollama pull 后的 manifest 出现在磁盘上（注意：下载成功≠立刻有 manifest 路径）。
        /// 搜索顺序：当前配置根 → SYDARIO_MODELS_DIR → 安装目录/data/models（便携）→ ~/.ollama/models（若 Ollama 装在用户默认路径）。
        /// </summary>
        private async Task<string?> WaitForManifestFileAsync(
            string relativeManifest,
            CancellationToken cancellationToken)
        {
            // Duplicate roots are dropped by a case-insensitive match on the path as written,
            // without normalizing it first.
            var roots = new List<string>();
            if (!string.IsNullOrWhiteSpace(_defaultStoragePath))
            {
                roots.Add(_defaultStoragePath);
            }

            var modelsEnv = Environment.GetEnvironmentVariable("SYDARIO_MODELS_DIR");
            if (!string.IsNullOrWhiteSpace(modelsEnv)
                && !roots.Any(r => string.Equals(r, modelsEnv, StringComparison.OrdinalIgnoreCase)))
            {
                roots.Add(modelsEnv);
            }

            var exeModels = Path.Combine(AppContext.BaseDirectory, "data", "models");
            if (!roots.Any(r => string.Equals(r, exeModels, StringComparison.OrdinalIgnoreCase)))
            {
                roots.Add(exeModels);
            }

            var userOllama = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".ollama", "models");
            if (!roots.Any(r => string.Equals(r, userOllama, StringComparison.OrdinalIgnoreCase)))
            {
                roots.Add(userOllama);
            }

            // Each of the 10 rounds checks every root and then waits 200 ms, so a missing manifest
            // takes about two seconds before null is returned. Cancellation is checked each round
            // and also interrupts the delay.
            const int maxAttempts = 10;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var root in roots)
                {
                    var candidate = Path.Combine(root, relativeManifest);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }

                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Units are binary multiples. For example, "4.7 GB" lower-cases to "4.7 gb", the suffix is
        /// removed, and 4.7 × 1,073,741,824 truncates to 5,046,586,572 bytes. A bare integer is
        /// taken as bytes, and anything unparsable, including other units, gives 0.
        /// </summary>
        private long ParseModelSize(string sizeString)
        {
            if (string.IsNullOrWhiteSpace(sizeString))
            {
                return 0;
            }

            try
            {
                var sizeLower = sizeString.ToLowerInvariant();
                if (sizeLower.EndsWith("gb"))
                {
                    var gbValue = double.Parse(sizeLower.Replace("gb", ""));
                    return (long)(gbValue * 1024 * 1024 * 1024);
                }
                else if (sizeLower.EndsWith("mb"))
                {
                    var mbValue = double.Parse(sizeLower.Replace("mb", ""));
                    return (long)(mbValue * 1024 * 1024);
                }
                else if (sizeLower.EndsWith("kb"))
                {
                    var kbValue = double.Parse(sizeLower.Replace("kb", ""));
                    return (long)(kbValue * 1024);
                }
                else if (long.TryParse(sizeLower, out var bytes))
                {
                    return bytes;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// 通过显示名称或 Ollama 名称查找配置
        /// 支持中文显示名称查找
        /// </summary>
        private async Task<ModelConfiguration?> FindConfigurationByDisplayNameAsync(string displayName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    return null;
                }

                // Loads every configuration on each call and returns the first whose Ollama name
                // or display name matches, ignoring case. When several records match, store order
                // decides which one is returned.
                var allConfigs = await _configurationService.GetAllConfigurationsAsync();
                
                var config = allConfigs.FirstOrDefault(c => 
                    string.Equals(c.OllamaName, displayName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.Name, displayName, StringComparison.OrdinalIgnoreCase));

                return config;
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as not found, so callers such as
                // DownloadModelAsync then treat the model as having no configuration.
                _logger.LogError(ex, "通过名称查找配置失败: {Name}", displayName);
                return null;
            }
        }
    }
}
