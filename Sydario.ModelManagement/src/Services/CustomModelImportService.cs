/*
 * Imports user-supplied GGUF model files into a local Ollama install, and registers them or models
 * already in Ollama as stored model configurations. A GGUF import first runs InspectGgufAsync to
 * validate the file and collect any sibling shards. It then derives display and Ollama names with
 * the Suggest methods and makes the Ollama name unique against both stored configurations and
 * Ollama's downloaded list. Next it writes a one-line Modelfile to a temporary folder, runs the
 * ollama CLI create command, polls until the model is listed and saves the configuration. If a
 * later step fails or is cancelled after a successful create, the created Ollama model is deleted.
 * The Ollama name is the key that links a stored configuration to a local model.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.ModelManagement.Services;

public sealed class CustomModelImportService : ICustomModelImportService
{
    /// <summary>
    /// Matches shard stems of the form base-NNNNN-of-MMMMM, five digits each, applied to a file
    /// name without its .gguf extension. For "llama-00002-of-00003", base is "llama" and total is
    /// 3. A stem without this suffix is treated as a single-file model.
    /// </summary>
    private static readonly Regex ShardPattern = new(
        @"^(?<base>.+)-(?<index>\d{5})-of-(?<total>\d{5})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Every accepted file must start with these four bytes; ValidateGgufMagic compares against
    /// them.
    /// </summary>
    private static readonly byte[] GgufMagic = Encoding.ASCII.GetBytes("GGUF");
    /// <summary>
    /// Upper bound on one ollama create run; when it expires the process tree is killed and a
    /// TimeoutException is raised.
    /// </summary>
    private static readonly TimeSpan CreateTimeout = TimeSpan.FromMinutes(30);

    private readonly IModelConfigurationService _configs;
    private readonly IOllamaService _ollama;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Models root used to build StoragePath for saved configurations; fixed at construction.
    /// </summary>
    private readonly string _defaultStoragePath;

    public CustomModelImportService(
        IModelConfigurationService configs,
        IOllamaService ollama,
        IWslContainerdLogger logger,
        string? defaultStoragePath = null)
    {
        _configs = configs ?? throw new ArgumentNullException(nameof(configs));
        _ollama = ollama ?? throw new ArgumentNullException(nameof(ollama));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A null or blank argument falls back to ResolveDefaultModelsRoot, whose result is never
        // blank.
        _defaultStoragePath = string.IsNullOrWhiteSpace(defaultStoragePath)
            ? ResolveDefaultModelsRoot()
            : defaultStoragePath!;
    }

    /// <summary>
    /// Tries a non-blank OLLAMA_MODELS environment variable first, then a data/models folder beside
    /// the application if it exists, then .ollama/models under the user profile, which is returned
    /// without checking that it exists.
    /// </summary>
    private static string ResolveDefaultModelsRoot()
    {
        var env = Environment.GetEnvironmentVariable("OLLAMA_MODELS");
        if (!string.IsNullOrWhiteSpace(env))
            return env;

        var dev = Path.Combine(AppContext.BaseDirectory, "data", "models");
        if (Directory.Exists(dev))
            return dev;

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models");
    }

    /// <summary>
    /// Runs on the thread pool and checks existence, the .gguf extension in any case, and the magic
    /// bytes, in that order. It then returns either the file alone or, for a shard name, every
    /// shard from 1 to total in the same folder, each checked the same way, with their sizes
    /// summed. Selecting any shard of a set gives the same result, with shard 1 as PrimaryPath.
    /// </summary>
    public async Task<GgufShardSet> InspectGgufAsync(string selectedPath, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(selectedPath) || !File.Exists(selectedPath))
                throw new FileNotFoundException("未找到所选模型文件", selectedPath);

            if (!selectedPath.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("仅支持 .gguf 文件。");

            ValidateGgufMagic(selectedPath);

            var dir = Path.GetDirectoryName(selectedPath) ?? ".";
            var fileName = Path.GetFileNameWithoutExtension(selectedPath);
            var match = ShardPattern.Match(fileName);

            // With no shard suffix the set holds only this file, its length is the total and its
            // stem is the base name.
            if (!match.Success)
            {
                var len = new FileInfo(selectedPath).Length;
                return new GgufShardSet
                {
                    PrimaryPath = Path.GetFullPath(selectedPath),
                    ShardPaths = new[] { Path.GetFullPath(selectedPath) },
                    TotalBytes = len,
                    DisplayBaseName = fileName
                };
            }

            var baseName = match.Groups["base"].Value;
            var total = int.Parse(match.Groups["total"].Value);
            // The regex allows totals up to 99999, but only 1 to 999 shards are accepted; a name
            // ending "-00001-of-01000" is rejected here.
            if (total is < 1 or > 999)
                throw new InvalidOperationException($"分片总数无效: {total}");

            var paths = new List<string>(total);
            long sum = 0;
            for (var i = 1; i <= total; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Shard names are rebuilt from base and total rather than read from the folder, so
                // a gap stops inspection and names the first absent shard, such as
                // llama-00002-of-00003.gguf.
                var shard = Path.Combine(dir, $"{baseName}-{i:D5}-of-{total:D5}.gguf");
                if (!File.Exists(shard))
                    throw new InvalidOperationException($"多分片 GGUF 缺少分片: {Path.GetFileName(shard)}");
                ValidateGgufMagic(shard);
                paths.Add(Path.GetFullPath(shard));
                sum += new FileInfo(shard).Length;
            }

            return new GgufShardSet
            {
                PrimaryPath = paths[0],
                ShardPaths = paths,
                TotalBytes = sum,
                DisplayBaseName = baseName
            };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Input holding a separator or '/' is reduced to its file stem; other input is only trimmed. A
    /// shard suffix is then removed, so "/m/qwen-00001-of-00002.gguf" gives "qwen". Blank input or
    /// a blank result gives "imported-model".
    /// </summary>
    public string SuggestDisplayName(string ggufPathOrOllamaName)
    {
        if (string.IsNullOrWhiteSpace(ggufPathOrOllamaName))
            return "imported-model";

        var name = ggufPathOrOllamaName.Contains(Path.DirectorySeparatorChar) || ggufPathOrOllamaName.Contains('/')
            ? Path.GetFileNameWithoutExtension(ggufPathOrOllamaName)
            : ggufPathOrOllamaName.Trim();

        var shard = ShardPattern.Match(name);
        if (shard.Success)
            name = shard.Groups["base"].Value;

        return string.IsNullOrWhiteSpace(name) ? "imported-model" : name.Trim();
    }

    /// <summary>
    /// Builds a lowercase slug from SuggestDisplayName. Spaces, colons and any character outside
    /// a-z, 0-9, '.', '_' and '-' become hyphens, hyphen runs collapse and edge hyphens are
    /// trimmed. "My Model: v2" becomes "my-model--v2" and ends as "user-my-model-v2:latest".
    /// </summary>
    public string SuggestOllamaName(string displayOrFileName)
    {
        var raw = SuggestDisplayName(displayOrFileName).Trim().ToLowerInvariant();
        var slug = raw.Replace(' ', '-').Replace(':', '-');
        slug = Regex.Replace(slug, @"[^a-z0-9._-]", "-");
        slug = Regex.Replace(slug, @"-+", "-").Trim('-');
        // Input made only of symbols slugs to nothing and is replaced here.
        if (string.IsNullOrEmpty(slug))
            slug = "model";
        // Caps the slug at 64 characters and drops a hyphen the cut leaves at the end.
        if (slug.Length > 64)
            slug = slug[..64].TrimEnd('-');
        var name = $"user-{slug}";
        // Colons were replaced in the slug, so this branch always adds the :latest tag.
        if (!name.Contains(':'))
            name += ":latest";
        return name;
    }

    /// <summary>
    /// Returns the desired name, with :latest added when it has no tag, if that name is free;
    /// otherwise it returns the first free name-N:tag for N from 2 to 999. A name is taken when a
    /// stored configuration or Ollama's downloaded list holds it, compared ignoring case and
    /// treating "x" and "x:latest" as equal. For example, a taken "user-foo:latest" yields
    /// "user-foo-2:latest".
    /// </summary>
    public async Task<string> EnsureUniqueOllamaNameAsync(string desired, CancellationToken cancellationToken = default)
    {
        var baseName = string.IsNullOrWhiteSpace(desired) ? "user-model:latest" : desired.Trim();
        if (!baseName.Contains(':'))
            baseName += ":latest";

        var existing = await _configs.GetAllConfigurationsAsync().ConfigureAwait(false);
        var local = await _ollama.GetDownloadedModelsAsync().ConfigureAwait(false);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in existing)
        {
            if (!string.IsNullOrWhiteSpace(c.OllamaName))
                taken.Add(c.OllamaName.Trim());
        }

        foreach (var m in local)
        {
            if (!string.IsNullOrWhiteSpace(m.Name))
                taken.Add(m.Name.Trim());
        }

        if (!taken.Contains(baseName) && !NameTakenLoose(taken, baseName))
            return baseName;

        // Splits at the last colon, so a tag such as "q4" is kept on every candidate.
        var (name, tag) = SplitNameTag(baseName);
        for (var i = 2; i < 1000; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = $"{name}-{i}:{tag}";
            if (!taken.Contains(candidate) && !NameTakenLoose(taken, candidate))
                return candidate;
        }

        // Reached only when all 998 suffixed candidates are taken.
        throw new InvalidOperationException("无法生成唯一的 Ollama 模型名，请手动修改。");
    }

    /// <summary>
    /// Lists Ollama's downloaded models that have no stored configuration, matched ignoring case
    /// with :latest treated as optional. Blank names are dropped and the rest are deduplicated and
    /// sorted ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListUnregisteredOllamaModelsAsync(CancellationToken cancellationToken = default)
    {
        var configs = await _configs.GetAllConfigurationsAsync().ConfigureAwait(false);
        var registered = new HashSet<string>(
            configs.Select(c => c.OllamaName?.Trim() ?? string.Empty).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        var local = await _ollama.GetDownloadedModelsAsync().ConfigureAwait(false);
        return local
            .Select(m => m.Name?.Trim() ?? string.Empty)
            .Where(n => n.Length > 0 && !registered.Contains(n) && !NameTakenLoose(registered, n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Names are settled before any work starts. Blank request names are derived from the shard
    /// base name, and a supplied Ollama name still passes through EnsureUniqueOllamaNameAsync, so
    /// it may return with a -N suffix. Progress hints run 5, 15, 30, 80, 90 and 100.
    /// </summary>
    public async Task ImportFromGgufAsync(
        CustomModelImportRequest request,
        IProgress<CustomModelImportProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.GgufPrimaryPath))
            throw new ArgumentException("缺少 GGUF 路径", nameof(request));

        progress?.Report(new CustomModelImportProgress { Stage = "inspect", Message = "正在校验 GGUF 文件…", PercentHint = 5 });
        var shards = await InspectGgufAsync(request.GgufPrimaryPath, cancellationToken).ConfigureAwait(false);

        var displayName = string.IsNullOrWhiteSpace(request.DisplayName)
            ? SuggestDisplayName(shards.DisplayBaseName)
            : request.DisplayName.Trim();

        var ollamaName = string.IsNullOrWhiteSpace(request.OllamaName)
            ? SuggestOllamaName(shards.DisplayBaseName)
            : request.OllamaName.Trim();

        if (!ollamaName.Contains(':'))
            ollamaName += ":latest";

        ollamaName = await EnsureUniqueOllamaNameAsync(ollamaName, cancellationToken).ConfigureAwait(false);

        // Each call gets a fresh folder under the temp directory, so parallel imports never share
        // a Modelfile; the finally block removes it whatever the outcome.
        var workDir = Path.Combine(Path.GetTempPath(), "sydario-model-import", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        // Set only after ollama create succeeds. The catch blocks read it so they delete the
        // Ollama model only when this call made it; a failure during inspection or before create
        // touches nothing in Ollama.
        var created = false;

        try
        {
            progress?.Report(new CustomModelImportProgress { Stage = "modelfile", Message = "正在准备 Modelfile…", PercentHint = 15 });

            var modelfilePath = Path.Combine(workDir, "Modelfile");
            // Only the first shard's path goes into FROM. Backslashes become forward slashes and a
            // path containing a space is wrapped in double quotes, so C:\My Models\a.gguf becomes
            // "C:/My Models/a.gguf".
            var fromPath = shards.PrimaryPath.Replace('\\', '/');
            if (fromPath.Contains(' '))
                fromPath = $"\"{fromPath}\"";

            await File.WriteAllTextAsync(modelfilePath, $"FROM {fromPath}\n", cancellationToken).ConfigureAwait(false);

            progress?.Report(new CustomModelImportProgress
            {
                Stage = "create",
                Message = shards.IsSharded
                    ? $"正在导入多分片模型（{shards.ShardPaths.Count} 片）到 Ollama：{ollamaName}…"
                    : $"正在导入到 Ollama：{ollamaName}…",
                PercentHint = 30
            });

            await CreateOllamaModelAsync(ollamaName, modelfilePath, cancellationToken).ConfigureAwait(false);
            created = true;

            // Cancellation that arrives while create is finishing is caught here, so the new model
            // is removed before the exception leaves.
            if (cancellationToken.IsCancellationRequested)
            {
                await TryDeleteOllamaModelAsync(ollamaName).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }

            progress?.Report(new CustomModelImportProgress { Stage = "verify", Message = "正在确认 Ollama 列表…", PercentHint = 80 });
            // The configuration is written only once the created model shows up in Ollama's list.
            await WaitUntilListedAsync(ollamaName, cancellationToken).ConfigureAwait(false);

            progress?.Report(new CustomModelImportProgress { Stage = "config", Message = "正在写入模型配置…", PercentHint = 90 });
            await SaveImportedConfigAsync(
                displayName,
                ollamaName,
                request.Tags,
                request.Description ?? $"用户导入的 GGUF 模型（{(shards.IsSharded ? $"{shards.ShardPaths.Count} 分片" : "单文件")}）",
                "gguf",
                shards.TotalBytes,
                cancellationToken).ConfigureAwait(false);

            progress?.Report(new CustomModelImportProgress { Stage = "done", Message = "导入完成", PercentHint = 100 });
        }
        catch (OperationCanceledException)
        {
            if (created)
                await TryDeleteOllamaModelAsync(ollamaName).ConfigureAwait(false);
            throw;
        }
        catch
        {
            // Any other failure after create also removes the model, then rethrows the original
            // exception unchanged.
            if (created)
                await TryDeleteOllamaModelAsync(ollamaName).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Cleanup errors are logged and swallowed, so they never replace the import's own
            // exception or result.
            try
            {
                if (Directory.Exists(workDir))
                    Directory.Delete(workDir, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("清理导入临时目录失败: {Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Registers a model already present in Ollama without creating anything. ExistingOllamaName
    /// takes precedence over OllamaName. The name is not made unique, so a configuration already
    /// stored under it is updated in place, and the display name defaults to the Ollama name.
    /// </summary>
    public async Task RegisterLocalOllamaAsync(
        CustomModelImportRequest request,
        IProgress<CustomModelImportProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var ollamaName = (request.ExistingOllamaName ?? request.OllamaName)?.Trim();
        if (string.IsNullOrWhiteSpace(ollamaName))
            throw new ArgumentException("缺少本机 Ollama 模型名", nameof(request));

        progress?.Report(new CustomModelImportProgress { Stage = "verify", Message = "正在确认本机模型…", PercentHint = 20 });
        if (!await _ollama.IsModelDownloadedAsync(ollamaName).ConfigureAwait(false))
            throw new InvalidOperationException($"本机 Ollama 中未找到模型: {ollamaName}");

        var displayName = string.IsNullOrWhiteSpace(request.DisplayName)
            ? ollamaName
            : request.DisplayName.Trim();

        long fileSize = 0;
        var info = await _ollama.GetModelInfoAsync(ollamaName).ConfigureAwait(false);
        // Size text from the model info goes through ParseSize. A null info or an unparsable size
        // leaves 0, which keeps any size already stored.
        if (info != null)
            fileSize = ParseSize(info.Size);

        progress?.Report(new CustomModelImportProgress { Stage = "config", Message = "正在写入模型配置…", PercentHint = 70 });
        await SaveImportedConfigAsync(
            displayName,
            ollamaName,
            request.Tags,
            request.Description ?? "本机已有 Ollama 模型登记",
            "local_ollama",
            fileSize,
            cancellationToken).ConfigureAwait(false);

        progress?.Report(new CustomModelImportProgress { Stage = "done", Message = "登记完成", PercentHint = 100 });
    }

    /// <summary>
    /// Upserts the configuration keyed by the Ollama name. An existing record keeps its Id,
    /// CreatedAt and size category, while name, tags, description, source, kind, storage path and
    /// timestamps are overwritten and integrity resets to Unknown. A false return from the save
    /// becomes an exception.
    /// </summary>
    private async Task SaveImportedConfigAsync(
        string displayName,
        string ollamaName,
        List<string>? tags,
        string description,
        string importKind,
        long fileSize,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Mirrors the manifest layout under the models root; "user-foo:latest" maps to
        // manifests/registry.ollama.ai/library/user-foo/latest.
        var relativePath = Path.Combine(
            "manifests",
            "registry.ollama.ai",
            "library",
            ollamaName.Replace(":", Path.DirectorySeparatorChar.ToString()));

        var candidates = new[]
        {
            Path.Combine(_defaultStoragePath, relativePath),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models", relativePath)
        };
        // Uses the first candidate whose manifest file exists, or else the path under the
        // configured root even if nothing is there.
        var storagePath = candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        var now = DateTime.UtcNow;

        var config = await _configs.GetConfigurationAsync(ollamaName).ConfigureAwait(false) ?? new ModelConfiguration
        {
            Id = Guid.NewGuid().ToString(),
            CreatedAt = now,
            // A new record has no size category yet (the model's default is "medium"), so it is guessed below.
            SizeCategory = string.Empty
        };

        config.Name = displayName;
        config.OllamaName = ollamaName;
        config.Tags = NormalizeUserTags(tags);
        config.Description = description;
        config.IsRecommended = false;
        config.Source = "imported";
        config.ImportKind = importKind;
        config.StoragePath = storagePath;
        // A size of 0 never overwrites a stored size.
        config.FileSize = fileSize > 0 ? fileSize : config.FileSize;
        config.DownloadedAt = now;
        config.UpdatedAt = now;
        config.IntegrityStatus = ModelIntegrityStatus.Unknown;
        // Runs after FileSize is settled, so a new record with size 0 gets "small".
        if (string.IsNullOrWhiteSpace(config.SizeCategory))
            config.SizeCategory = GuessSizeCategory(config.FileSize);

        if (!await _configs.SaveConfigurationAsync(config).ConfigureAwait(false))
            throw new InvalidOperationException("保存模型配置失败");
    }

    /// <summary>
    /// Runs ollama create from PATH with the arguments passed as a list, so names and paths need no
    /// quoting. The waits are bound to a token linked to the caller's token and cancelled after
    /// CreateTimeout.
    /// </summary>
    private async Task CreateOllamaModelAsync(string ollamaName, string modelfilePath, CancellationToken ct)
    {
        await Task.Run(async () =>
        {
            var psi = new ProcessStartInfo
            {
                FileName = "ollama",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("create");
            psi.ArgumentList.Add(ollamaName);
            psi.ArgumentList.Add("-f");
            psi.ArgumentList.Add(modelfilePath);

            using var proc = Process.Start(psi)
                           ?? throw new InvalidOperationException("无法启动 ollama create 进程（请确认已安装 Ollama 且在 PATH 中）");

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(CreateTimeout);

            try
            {
                // Both output streams are read at the same time before waiting for exit; waiting
                // first could block if the child fills a redirected pipe.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync(timeoutCts.Token);
                var stderrTask = proc.StandardError.ReadToEndAsync(timeoutCts.Token);
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
                var stdout = await stdoutTask.ConfigureAwait(false);
                var stderr = await stderrTask.ConfigureAwait(false);

                // A non-zero exit is reported with stderr, or with stdout when stderr is blank,
                // cut to 500 characters.
                if (proc.ExitCode != 0)
                {
                    _logger.LogWarning("ollama create 失败: {Err} {Out}", stderr, stdout);
                    throw new InvalidOperationException(
                        $"ollama create 失败（exit={proc.ExitCode}）：{Truncate(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr, 500)}");
                }

                _logger.LogInformation("Ollama 模型已创建: {Name}", ollamaName);
            }
            catch (OperationCanceledException)
            {
                // On cancellation or timeout the whole process tree is killed. Kill errors, such
                // as the process exiting in the meantime, are ignored.
                try
                {
                    if (!proc.HasExited)
                        proc.Kill(entireProcessTree: true);
                }
                catch
                {
                    // ignore
                }

                // A set caller token means real cancellation; otherwise the linked token fired
                // from CancelAfter and the case is reported as a timeout.
                if (ct.IsCancellationRequested)
                    throw;

                throw new TimeoutException(
                    $"ollama create 超过 {CreateTimeout.TotalMinutes:0} 分钟未完成（{ollamaName}）");
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls up to 30 times, 500 ms apart, which is about 15 seconds plus call time, then throws.
    /// </summary>
    private async Task WaitUntilListedAsync(string ollamaName, CancellationToken ct)
    {
        for (var i = 0; i < 30; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (await _ollama.IsModelDownloadedAsync(ollamaName).ConfigureAwait(false))
                return;
            await Task.Delay(500, ct).ConfigureAwait(false);
        }

        throw new InvalidOperationException($"模型已 create，但 Ollama 列表中尚未出现: {ollamaName}");
    }

    /// <summary>
    /// Best-effort delete: errors are logged and not rethrown, so they cannot hide the exception
    /// that triggered the cleanup.
    /// </summary>
    private async Task TryDeleteOllamaModelAsync(string ollamaName)
    {
        try
        {
            await _ollama.DeleteModelAsync(ollamaName).ConfigureAwait(false);
            _logger.LogInformation("已清理半成品 Ollama 模型: {Name}", ollamaName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("清理半成品模型失败 {Name}: {Error}", ollamaName, ex.Message);
        }
    }

    /// <summary>
    /// Compares the file's first four bytes; a file shorter than four bytes fails the same way.
    /// </summary>
    private static void ValidateGgufMagic(string path)
    {
        using var fs = File.OpenRead(path);
        Span<byte> magic = stackalloc byte[4];
        if (fs.Read(magic) < 4 || !magic.SequenceEqual(GgufMagic))
            throw new InvalidOperationException($"文件不是有效的 GGUF: {Path.GetFileName(path)}");
    }

    /// <summary>
    /// Keeps trimmed tags that are in the allowed set other than "code", deduplicated ignoring
    /// case. Only router, deep_reasoning, multimodal, image and image_edit can remain, in the
    /// casing of their first occurrence. Null input gives an empty list.
    /// </summary>
    private static List<string> NormalizeUserTags(IEnumerable<string>? tags)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "router", "deep_reasoning", "multimodal", "image", "image_edit", "code"
        };

        return (tags ?? Enumerable.Empty<string>())
            .Select(t => t?.Trim() ?? string.Empty)
            .Where(t => t.Length > 0 && allowed.Contains(t) && !string.Equals(t, "code", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Scans linearly with OllamaNamesMatch, so each lookup costs one comparison per taken name.
    /// </summary>
    private static bool NameTakenLoose(HashSet<string> taken, string name)
    {
        foreach (var existing in taken)
        {
            if (OllamaNamesMatch(existing, name))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Blank names never match. Otherwise two names match when they are equal ignoring case and
    /// surrounding whitespace, or equal after one trailing ":latest" (seven characters) is removed
    /// from each. So "foo" matches "FOO:latest", but "foo:q4" does not match "foo".
    /// </summary>
    private static bool OllamaNamesMatch(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;

        string StripLatest(string s)
        {
            s = s.Trim();
            if (s.EndsWith(":latest", StringComparison.OrdinalIgnoreCase))
                return s[..^7];
            return s;
        }

        return string.Equals(StripLatest(a), StripLatest(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A name with no colon, or with a colon only at the start, gives the whole name with tag
    /// "latest". Otherwise it splits at the last colon, so "a:b:c" gives ("a:b", "c").
    /// </summary>
    private static (string Name, string Tag) SplitNameTag(string name)
    {
        var idx = name.LastIndexOf(':');
        if (idx <= 0)
            return (name, "latest");
        return (name[..idx], name[(idx + 1)..]);
    }

    /// <summary>
    /// Accepts a plain byte count, or "&lt;number&gt; &lt;unit&gt;" with KB, MB, GB or TB in any
    /// case and in powers of 1024. "4.7 GB" gives 4.7 × 1073741824, truncated to 5046586572.
    /// Anything else, including a unit-less decimal or an unknown unit, gives 0.
    /// </summary>
    private static long ParseSize(string? size)
    {
        if (string.IsNullOrWhiteSpace(size))
            return 0;
        if (long.TryParse(size, out var raw))
            return raw;

        var parts = size.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !double.TryParse(parts[0], out var val))
            return 0;

        return parts[1].ToUpperInvariant() switch
        {
            "KB" => (long)(val * 1024),
            "MB" => (long)(val * 1024 * 1024),
            "GB" => (long)(val * 1024 * 1024 * 1024),
            "TB" => (long)(val * 1024L * 1024 * 1024 * 1024),
            _ => 0
        };
    }

    /// <summary>
    /// Thresholds are in binary gigabytes: under 3 is small, under 10 medium, under 30 large,
    /// otherwise xlarge. For example, 5 GB gives medium and 0 bytes gives small.
    /// </summary>
    private static string GuessSizeCategory(long bytes)
    {
        var gb = bytes / 1024.0 / 1024 / 1024;
        return gb switch
        {
            < 3 => "small",
            < 10 => "medium",
            < 30 => "large",
            _ => "xlarge"
        };
    }

    /// <summary>
    /// Cuts the string to max characters and appends an ellipsis, so a result can be max+1
    /// characters long; null, empty or short strings come back unchanged.
    /// </summary>
    private static string Truncate(string s, int max)
        => string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";
}
