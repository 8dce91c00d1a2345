/*
 * Wipes local state in three escalating operations and reports each step as a message in a
 * completed or a failed list, mostly instead of throwing. ResetAsync clears database user data,
 * personally trained Ollama models, the memory vector collection, preferences, download history
 * and local user files. ClearAllAiModelsCoreAsync deletes models through the Ollama API, stops
 * Ollama, removes the weight directories and checks that none remain. ResetRuntimeEnvironmentAsync
 * stops the services, removes their containers and rechecks WSL. RestoreFactoryStateAsync runs all
 * three in that order and stops at the first one that does not succeed, and the shared helpers
 * append to the caller's lists so one result gathers every step.
 */
using System.Collections.Generic;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Milvus;
using WslContainerd.Net.Abstractions;
using WslContainerd.Ollama;
using WslContainerd.PostgreSQL;

namespace Sydario.App.Services;

public sealed class LocalUserDataResetService : ILocalUserDataResetService
{
    /// <summary>
    /// Milvus collection that ResetAsync drops and then recreates with _memoryVectorDimension.
    /// </summary>
    private const string MemoryCollectionName = "memory_vectors";

    private readonly IPostgreSQLService _postgreSql;
    private readonly WslContainerd.Milvus.IMilvusService _milvus;
    private readonly IUserPreferencesService _userPreferences;
    private readonly IDownloadHistoryService _downloadHistory;
    private readonly WslContainerd.Ollama.IOllamaService _ollama;
    private readonly IWslContainerdRuntime _runtime;
    private readonly PostgreSQLServiceOptions _pgOptions;
    private readonly OllamaServiceOptions _ollamaOptions;
    private readonly MilvusServiceOptions _milvusOptions;
    private readonly IWslContainerdLogger _logger;
    private readonly int _memoryVectorDimension;

    public LocalUserDataResetService(
        IPostgreSQLService postgreSql,
        WslContainerd.Milvus.IMilvusService milvus,
        IUserPreferencesService userPreferences,
        IDownloadHistoryService downloadHistory,
        WslContainerd.Ollama.IOllamaService ollama,
        IWslContainerdRuntime runtime,
        PostgreSQLServiceOptions pgOptions,
        OllamaServiceOptions ollamaOptions,
        MilvusServiceOptions milvusOptions,
        IWslContainerdLogger logger,
        int memoryVectorDimension)
    {
        _postgreSql = postgreSql;
        _milvus = milvus;
        _userPreferences = userPreferences;
        _downloadHistory = downloadHistory;
        _ollama = ollama;
        _runtime = runtime;
        _pgOptions = pgOptions;
        _ollamaOptions = ollamaOptions;
        _milvusOptions = milvusOptions;
        _logger = logger;
        _memoryVectorDimension = memoryVectorDimension;
    }

    /// <summary>
    /// Steps run in a fixed order, each in its own try block. Failures in the database, preference
    /// and local-file steps are fatal and return a Fail result that holds the steps done so far.
    /// The model, vector and download-history steps only add a failed entry and continue. A
    /// cancellation checked at the start of a step surfaces as an exception and is handled like a
    /// failure of that step.
    /// </summary>
    public async Task<LocalUserDataResetResult> ResetAsync(CancellationToken cancellationToken = default)
    {
        var completed = new List<string>();
        var failed = new List<string>();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Runs first, so if it fails, nothing else has been touched.
            await _postgreSql.ClearAllUserDataAsync(cancellationToken);
            completed.Add("已清除数据库中的对话、记忆、训练与成长数据");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清除 PostgreSQL 用户数据失败");
            failed.Add($"数据库: {ex.Message}");
            return Fail(completed, failed, "清除数据库用户数据失败，已中止。");
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only models matched by IsPersonalTrainedOllamaModel are deleted here, so other
            // downloaded models stay installed.
            await DeletePersonalTrainedOllamaModelsAsync(completed, failed, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("清除个人训练 Ollama 模型失败（可稍后在「清除 AI 模型」中处理）: {0}", ex.Message);
            failed.Add($"个人训练模型: {ex.Message}");
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The collection is dropped and recreated empty with the dimension of the memory
            // embedding generator, so the vectors stored after the reset fit it.
            await _milvus.DropCollectionAsync(MemoryCollectionName);
            try
            {
                await _milvus.CreateCollectionAsync(MemoryCollectionName, _memoryVectorDimension);
                completed.Add("已清除并重建记忆向量集合");
            }
            catch (Exception createEx)
            {
                // The drop already emptied the collection, so a failed recreate is only logged as
                // a warning and the step still counts as completed.
                _logger.LogWarning("重建 Milvus 记忆集合失败（首次写入时会自动创建）: {0}", createEx.Message);
                completed.Add("已清除记忆向量集合（重建延后）");
            }
        }
        catch (Exception ex)
        {
            // A failed drop adds a failed entry, and the reset continues with preferences.
            _logger.LogWarning("清除 Milvus 记忆集合失败（可在重启后重建）: {0}", ex.Message);
            failed.Add($"记忆向量: {ex.Message}");
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Restoring defaults can also change DefaultStoragePath, which
            // ResolveModelStorageRootsAsync reads. This is why RestoreFactoryStateAsync captures
            // the storage roots before calling this method.
            await _userPreferences.ResetToDefaultsAsync();
            completed.Add("已重置用户偏好");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重置用户偏好失败");
            failed.Add($"偏好: {ex.Message}");
            return Fail(completed, failed, "重置用户偏好失败，已中止。");
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This step only calls ClearAllDownloadHistoryAsync. Weight directories are removed by
            // ClearAllAiModelsAsync instead.
            await _downloadHistory.ClearAllDownloadHistoryAsync();
            completed.Add("已清空模型下载历史记录（未删除模型文件）");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("清空下载历史失败: {0}", ex.Message);
            failed.Add($"下载历史: {ex.Message}");
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // DeleteUserDataLocalFiles records per-item failures itself. This catch therefore sees
            // only unguarded errors, such as listing a models folder.
            DeleteUserDataLocalFiles(completed, failed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除 AppData 用户文件失败");
            failed.Add($"本地文件: {ex.Message}");
            return Fail(completed, failed, "删除本地用户文件失败，已中止。");
        }

        if (failed.Count > 0 && completed.Count == 0)
            return Fail(completed, failed, "用户数据清除失败。");

        // Partial failures still give Succeeded = true, with the problems listed in FailedSteps.
        return Ok(completed, failed);
    }

    /// <summary>
    /// 清除所有已下载/已安装的 AI 大模型（Ollama 磁盘 + API + 下载历史）。
    /// </summary>
    public Task<LocalUserDataResetResult> ClearAllAiModelsAsync(CancellationToken cancellationToken = default)
        => ClearAllAiModelsCoreAsync(null, cancellationToken);

    /// <summary>
    /// The storage roots are resolved once, before anything is deleted, so the residue check at the
    /// end inspects the same directories the wipe ran on. extraStorageRoots lets the factory reset
    /// add roots that were captured before preferences were reset.
    /// </summary>
    private async Task<LocalUserDataResetResult> ClearAllAiModelsCoreAsync(
        IReadOnlyList<string>? extraStorageRoots,
        CancellationToken cancellationToken)
    {
        var completed = new List<string>();
        var failed = new List<string>();

        var storageRoots = await ResolveModelStorageRootsAsync(extraStorageRoots, cancellationToken);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null predicate targets every downloaded model. This runs while Ollama is still up,
            // because the deletion goes through its API.
            await DeleteOllamaModelsViaApiAsync(null, completed, failed, cancellationToken, "已通过 Ollama 删除");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "枚举/删除 Ollama 模型失败");
            failed.Add($"Ollama API: {ex.Message}");
        }

        // Ollama is stopped before the directories are removed, so the server no longer holds the
        // weight files. A failed stop is recorded, but the wipe still runs.
        await SafeStopAsync(() => _ollama.StopAsync(), "Ollama（清模型前）", completed, failed);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            WipeOllamaWeightTrees(storageRoots, completed, failed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清理本地模型权重目录失败");
            failed.Add($"本地权重: {ex.Message}");
        }

        try
        {
            // This step has no cancellation check, so history is cleared even after a cancelled
            // wipe was recorded as failed.
            await _downloadHistory.ClearAllDownloadHistoryAsync();
            completed.Add("已清空模型下载历史");
        }
        catch (Exception ex)
        {
            failed.Add($"下载历史: {ex.Message}");
        }

        // Any entry left under manifests or blobs in any root fails the whole operation, even when
        // every other step succeeded. A folder that cannot be listed counts as such an entry.
        if (AnyWeightTreeStillHasContent(storageRoots))
        {
            failed.Add("模型权重目录仍有残留文件（可能被占用，请关闭相关进程后重试）");
            return Fail(completed, failed, "清除 AI 模型未完成：本地权重仍有残留。");
        }

        if (failed.Count > 0 && completed.Count == 0)
            return Fail(completed, failed, "清除 AI 模型失败。");

        return Ok(completed, failed);
    }

    /// <summary>
    /// Stops the three services, removes their containers and rechecks the WSL environment.
    /// Container removal is attempted even if stopping failed.
    /// </summary>
    public async Task<LocalUserDataResetResult> ResetRuntimeEnvironmentAsync(CancellationToken cancellationToken = default)
    {
        var completed = new List<string>();
        var failed = new List<string>();

        // SafeStopAsync catches its own errors, so this catch mainly receives the cancellation
        // check.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            await SafeStopAsync(() => _ollama.StopAsync(), "Ollama", completed, failed);
            await SafeStopAsync(() => _milvus.StopAsync(), "Milvus", completed, failed);
            await SafeStopAsync(() => _postgreSql.StopAsync(), "PostgreSQL", completed, failed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("停止服务过程异常: {0}", ex.Message);
            failed.Add($"停止服务: {ex.Message}");
        }

        // Blank names are dropped and duplicates are removed case-insensitively. For example,
        // options naming "milvus" and "Milvus" lead to a single removal attempt.
        var containerNames = new[]
        {
            _ollamaOptions.ContainerName,
            _milvusOptions.MilvusContainerName,
            _milvusOptions.EtcdContainerName,
            _milvusOptions.MinioContainerName,
            _pgOptions.ContainerName
        }.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var name in containerNames)
        {
            // This check sits outside the try, so a cancellation here propagates to the caller
            // instead of becoming a failed step.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A false result means the runtime had nothing to remove, and it is still counted
                // as completed.
                if (await _runtime.RemoveContainerAsync(name))
                    completed.Add($"已删除容器 {name}");
                else
                    completed.Add($"容器 {name} 不存在或已删除（跳过）");
            }
            catch (Exception ex)
            {
                failed.Add($"删除容器 {name}: {ex.Message}");
            }
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The runtime's progress messages are forwarded to the logger. A false result is
            // recorded as completed with a retry note, and only an exception becomes a failure.
            var ok = await _runtime.EnsureEnvironmentAsync(msg => _logger.LogInformation(msg));
            completed.Add(ok ? "WSL 运行环境校验通过" : "WSL 运行环境校验未完全通过（下次启动将重试）");
        }
        catch (Exception ex)
        {
            failed.Add($"WSL 校验: {ex.Message}");
        }

        if (failed.Count > 0 && completed.Count == 0)
            return Fail(completed, failed, "重置运行环境失败。");

        return Ok(completed, failed);
    }

    /// <summary>
    /// The steps of each phase are appended in order. The first phase that reports Succeeded =
    /// false ends the run with that phase's error message, or with a fallback message when it has
    /// none.
    /// </summary>
    public async Task<LocalUserDataResetResult> RestoreFactoryStateAsync(CancellationToken cancellationToken = default)
    {
        var completed = new List<string>();
        var failed = new List<string>();

        // Resolved before ResetAsync restores preference defaults, so a custom DefaultStoragePath
        // is still included when ClearAllAiModelsCoreAsync wipes the weights.
        var storageRootsBeforeReset = await ResolveModelStorageRootsAsync(null, cancellationToken);

        var userData = await ResetAsync(cancellationToken);
        completed.AddRange(userData.CompletedSteps);
        failed.AddRange(userData.FailedSteps);
        if (!userData.Succeeded)
            return Fail(completed, failed, userData.ErrorMessage ?? "出厂恢复：清除用户数据失败，已中止。");

        var models = await ClearAllAiModelsCoreAsync(storageRootsBeforeReset, cancellationToken);
        completed.AddRange(models.CompletedSteps);
        failed.AddRange(models.FailedSteps);
        if (!models.Succeeded)
            return Fail(completed, failed, models.ErrorMessage ?? "出厂恢复：清除 AI 模型失败，已中止。");

        var runtime = await ResetRuntimeEnvironmentAsync(cancellationToken);
        completed.AddRange(runtime.CompletedSteps);
        failed.AddRange(runtime.FailedSteps);
        if (!runtime.Succeeded)
            return Fail(completed, failed, runtime.ErrorMessage ?? "出厂恢复：重置运行环境失败，已中止。");

        return Ok(completed, failed);
    }

    /// <summary>
    /// Each path comes from an environment variable, falling back to a folder under the app base
    /// directory; the ApplicationData Sydario folder is cleaned too.
    /// </summary>
    private void DeleteUserDataLocalFiles(List<string> completed, List<string> failed)
    {
        // With SYDARIO_CONFIG_DIR unset, the files are looked up in the config folder beside the
        // executable. LocalUserIdentityService uses the same default folder and the same
        // user_identity.json name, so the next identity load there generates a new ID.
        var configDir = Environment.GetEnvironmentVariable("SYDARIO_CONFIG_DIR");
        if (string.IsNullOrWhiteSpace(configDir))
            configDir = Path.Combine(AppContext.BaseDirectory, "config");

        var dataRoot = Environment.GetEnvironmentVariable("SYDARIO_DATA_ROOT");
        if (string.IsNullOrWhiteSpace(dataRoot))
            dataRoot = Path.Combine(AppContext.BaseDirectory, "data");

        TryDeleteFile(Path.Combine(configDir, "session.json"), "会话文件", completed, failed);
        TryDeleteFile(Path.Combine(configDir, "user_identity.json"), "用户身份文件", completed, failed);
        TryDeleteDirectory(Path.Combine(dataRoot, "training", "exports"), "训练导出文件", completed, failed);
        // Only recognised artifact subfolders are removed, so Ollama weights kept under the same
        // models folder survive a user-data reset.
        DeleteTrainedModelArtifactDirsOnly(Path.Combine(dataRoot, "training", "models"), completed, failed);

        // The per-user ApplicationData folder is cleaned with the same file names. Here exports
        // and models sit directly under the folder rather than under training.
        var legacyRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Sydario");
        TryDeleteFile(Path.Combine(legacyRoot, "session.json"), "遗留会话文件", completed, failed);
        TryDeleteFile(Path.Combine(legacyRoot, "user_identity.json"), "遗留用户身份文件", completed, failed);
        TryDeleteDirectory(Path.Combine(legacyRoot, "exports"), "遗留训练导出文件", completed, failed);
        DeleteTrainedModelArtifactDirsOnly(Path.Combine(legacyRoot, "models"), completed, failed);
    }

    /// <summary>
    /// Deletes only the immediate subdirectories of modelsRoot that look like trained artifacts.
    /// Files directly in the root and folders named manifests or blobs are kept. A missing root
    /// counts as a skipped, completed step. When the root exists, each failed deletion adds a
    /// failed entry and one summary message is added to completed.
    /// </summary>
    internal static void DeleteTrainedModelArtifactDirsOnly(
        string modelsRoot,
        List<string> completed,
        List<string> failed)
    {
        if (!Directory.Exists(modelsRoot))
        {
            completed.Add("本地训练模型产物目录不存在（跳过）");
            return;
        }

        var deletedArtifacts = 0;
        // Listing the root is not inside a try, so an error here propagates to the caller.
        foreach (var dir in Directory.GetDirectories(modelsRoot))
        {
            var name = Path.GetFileName(dir);
            if (IsOllamaStorageDirName(name))
                continue;
            if (!IsLikelyTrainedArtifactDir(dir))
                continue;
            try
            {
                Directory.Delete(dir, true);
                deletedArtifacts++;
            }
            catch (Exception ex)
            {
                failed.Add($"训练产物 {name}: {ex.Message}");
            }
        }

        completed.Add(deletedArtifacts > 0
            ? $"已删除 {deletedArtifacts} 个本地训练产物目录（已保留 Ollama 模型权重）"
            : "无本地训练产物可删（已保留 Ollama 模型权重）");
    }

    private async Task DeletePersonalTrainedOllamaModelsAsync(
        List<string> completed,
        List<string> failed,
        CancellationToken cancellationToken)
    {
        await DeleteOllamaModelsViaApiAsync(
            IsPersonalTrainedOllamaModel,
            completed,
            failed,
            cancellationToken,
            "已删除个人训练 Ollama 模型");
    }

    /// <summary>
    /// Lists the downloaded models and keeps those with a non-blank name that pass predicate, or
    /// all of them when predicate is null. It then deletes them one at a time. A false return or an
    /// exception adds a failed entry for that model, and one summary is added at the end. For
    /// example, three targets with two deleted gives successLabel followed by 2/3. A failure while
    /// listing is not caught here.
    /// </summary>
    private async Task DeleteOllamaModelsViaApiAsync(
        Func<string, bool>? predicate,
        List<string> completed,
        List<string> failed,
        CancellationToken cancellationToken,
        string successLabel)
    {
        var all = await _ollama.GetDownloadedModelsAsync();
        // An empty list and a list with no matching models produce the same skip message.
        if (all is null || all.Count == 0)
        {
            completed.Add(predicate is null
                ? "当前无已下载的大模型（跳过 API 删除）"
                : "当前无个人训练 Ollama 模型（跳过）");
            return;
        }

        var targets = all
            .Where(m => !string.IsNullOrWhiteSpace(m.Name))
            .Where(m => predicate is null || predicate(m.Name!))
            .ToList();

        if (targets.Count == 0)
        {
            completed.Add(predicate is null
                ? "当前无已下载的大模型（跳过 API 删除）"
                : "当前无个人训练 Ollama 模型（跳过）");
            return;
        }

        var deleted = 0;
        foreach (var model in targets)
        {
            // A cancellation between models leaves this method before the summary is added. Models
            // already deleted stay deleted.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                if (await _ollama.DeleteModelAsync(model.Name!))
                {
                    deleted++;
                    continue;
                }

                failed.Add($"删除失败: {model.Name}");
            }
            catch (Exception ex)
            {
                failed.Add($"{model.Name}: {ex.Message}");
            }
        }

        completed.Add($"{successLabel} {deleted}/{targets.Count} 个");
    }

    /// <summary>
    /// Matches after the latest tag is stripped by RouterModelNaming. A name qualifies if it is a
    /// router product name, a reflex model name, or contains -evolve- in any casing, such as
    /// base-evolve-2.
    /// </summary>
    internal static bool IsPersonalTrainedOllamaModel(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var bare = RouterModelNaming.StripOllamaLatest(name);
        return RouterModelNaming.IsRouterProductName(bare) ||
               RouterModelNaming.IsReflexModelName(bare) ||
               bare.Contains("-evolve-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Order of priority: the preference storage path, then SYDARIO_MODELS_DIR, then the built-in
    /// locations, then extra roots. Paths are normalized to full paths and de-duplicated
    /// case-insensitively.
    /// </summary>
    private async Task<List<string>> ResolveModelStorageRootsAsync(
        IReadOnlyList<string>? extraRoots,
        CancellationToken cancellationToken)
    {
        // The built-in folders start the list. The environment path and then the preference path
        // are inserted at index 0, and extra roots are appended. The final order is therefore
        // preference, SYDARIO_MODELS_DIR, the three built-in folders, then the extras.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "data", "models"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Sydario",
                "Models"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalModels")
        };

        var fromEnv = Environment.GetEnvironmentVariable("SYDARIO_MODELS_DIR");
        if (!string.IsNullOrWhiteSpace(fromEnv))
            candidates.Insert(0, fromEnv);

        if (extraRoots is not null)
            candidates.AddRange(extraRoots.Where(p => !string.IsNullOrWhiteSpace(p)));

        // A failed preference read leaves only the other candidates. A cancellation at this point
        // is swallowed as well.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pref = await _userPreferences.GetUserPreferencesAsync();
            if (!string.IsNullOrWhiteSpace(pref?.DefaultStoragePath))
                candidates.Insert(0, pref.DefaultStoragePath);
        }
        catch
        {
            // ignore preference read failures
        }

        // Each path is trimmed and made absolute, and a relative path resolves against the current
        // directory. Distinct keeps the first occurrence, so a preference path equal to a built-in
        // one stays at the front.
        return candidates
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.GetFullPath(p.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// For each existing root, only the manifests and blobs subfolders are deleted, and the root
    /// and its other contents are left. The label uses the last folder name of the root. A single
    /// skip message is added when no root exists.
    /// </summary>
    private void WipeOllamaWeightTrees(
        IReadOnlyList<string> storageRoots,
        List<string> completed,
        List<string> failed)
    {
        var any = false;
        foreach (var root in storageRoots)
        {
            if (!Directory.Exists(root))
                continue;

            any = true;
            foreach (var child in new[] { "manifests", "blobs" })
            {
                var path = Path.Combine(root, child);
                TryDeleteDirectory(path, $"模型权重 {Path.GetFileName(root)}/{child}", completed, failed);
            }
        }

        if (!any)
            completed.Add("未找到本地模型权重目录（跳过磁盘清理）");
    }

    /// <summary>
    /// Confirms the wipe after it runs. A missing subfolder counts as clean, while a subfolder that
    /// cannot be listed counts as still holding content, so an unreadable tree fails the operation.
    /// </summary>
    private static bool AnyWeightTreeStillHasContent(IReadOnlyList<string> storageRoots)
    {
        foreach (var root in storageRoots)
        {
            foreach (var child in new[] { "manifests", "blobs" })
            {
                var path = Path.Combine(root, child);
                if (!Directory.Exists(path))
                    continue;

                try
                {
                    if (Directory.EnumerateFileSystemEntries(path).Any())
                        return true;
                }
                catch
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Runs one stop delegate. A true or a false result adds a completed message, with false marked
    /// as partial, and only an exception adds a failed entry. Callers therefore continue in every
    /// case.
    /// </summary>
    private static async Task SafeStopAsync(
        Func<Task<bool>> stop,
        string label,
        List<string> completed,
        List<string> failed)
    {
        try
        {
            var ok = await stop();
            completed.Add(ok ? $"已停止 {label}" : $"停止 {label} 未完全成功（继续）");
        }
        catch (Exception ex)
        {
            failed.Add($"停止 {label}: {ex.Message}");
        }
    }

    /// <summary>
    /// Folder names of the Ollama model store, compared case-insensitively so that
    /// DeleteTrainedModelArtifactDirsOnly skips them.
    /// </summary>
    internal static bool IsOllamaStorageDirName(string name) =>
        name.Equals("manifests", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("blobs", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A folder counts as a trained artifact if it holds routing_decision.json, or any top-level
    /// file whose name ends in .zip or .onnx or contains mlnet. Subfolders are not searched. Any
    /// I/O error returns false, so the folder is kept.
    /// </summary>
    internal static bool IsLikelyTrainedArtifactDir(string dir)
    {
        try
        {
            if (File.Exists(Path.Combine(dir, "routing_decision.json")))
                return true;

            return Directory.EnumerateFiles(dir, "*.*", SearchOption.TopDirectoryOnly)
                .Any(f =>
                {
                    var fn = Path.GetFileName(f);
                    return fn.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                        || fn.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase)
                        || fn.Contains("mlnet", StringComparison.OrdinalIgnoreCase)
                        || fn.Equals("model.zip", StringComparison.OrdinalIgnoreCase);
                });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing file counts as a completed skip. Only an exception from the check or the delete is
    /// recorded as failed.
    /// </summary>
    private static void TryDeleteFile(string path, string label, List<string> completed, List<string> failed)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                completed.Add($"已删除{label}");
            }
            else
            {
                completed.Add($"{label}不存在（跳过）");
            }
        }
        catch (Exception ex)
        {
            failed.Add($"{label}: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes recursively. If an error occurs partway, some contents may already be gone while the
    /// failure is recorded.
    /// </summary>
    private static void TryDeleteDirectory(string path, string label, List<string> completed, List<string> failed)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                completed.Add($"已删除{label}");
            }
            else
            {
                completed.Add($"{label}不存在（跳过）");
            }
        }
        catch (Exception ex)
        {
            failed.Add($"{label}: {ex.Message}");
        }
    }

    /// <summary>
    /// Succeeded = true is returned together with any failures collected, so callers must read
    /// FailedSteps to see partial problems.
    /// </summary>
    private static LocalUserDataResetResult Ok(List<string> completed, List<string> failed) =>
        new()
        {
            Succeeded = true,
            CompletedSteps = completed,
            FailedSteps = failed
        };

    /// <summary>
    /// Carries the steps done before the stop along with the message, which
    /// RestoreFactoryStateAsync passes on.
    /// </summary>
    private static LocalUserDataResetResult Fail(List<string> completed, List<string> failed, string errorMessage) =>
        new()
        {
            Succeeded = false,
            ErrorMessage = errorMessage,
            CompletedSteps = completed,
            FailedSteps = failed
        };
}
