/*
 * Pulls, loads, removes, lists and checks container images. It does this by building nerdctl
 * subcommand strings and running them through the injected executor. Progress goes to an optional
 * callback and exceptions go to the logger. Each public method catches exceptions and returns
 * false or an empty list instead of throwing. Names and paths are screened for shell
 * metacharacters before they are put into a command. Pulling maps known aliases to upstream names,
 * tries a mirror reference before the official one and tags the result with the requested name;
 * loading imports an archive, retags it when its stored name differs, then confirms it through
 * ImageExistsAsync.
 */
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Net.Internal;
using WslContainerd.Net.Utils;

namespace WslContainerd.Net;

/// <summary>
/// 容器镜像管理器
/// </summary>
internal sealed class ContainerImageManager : IContainerImageManager
{
    /// <summary>
    /// Receives exception details only; progress for callers goes through the logCallback
    /// parameters.
    /// </summary>
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Runs every image command; commands are passed as nerdctl subcommand strings such as pull,
    /// tag, rmi, load and images.
    /// </summary>
    private readonly INerdctlExecutor _nerdctlExecutor;

    /// <summary>
    /// 会被 shell 解释的字符，不允许出现在拼接进命令的参数中
    /// </summary>
    private static readonly char[] ShellMetacharacters = { ';', '&', '|', '$', '`', '<', '>', '\'', '"', '(', ')', '\r', '\n' };

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="logger">logger</param>
    /// <param name="nerdctlExecutor">nerdctl执行器</param>
    public ContainerImageManager(IWslContainerdLogger logger, INerdctlExecutor nerdctlExecutor)
    {
        _logger = logger;
        _nerdctlExecutor = nerdctlExecutor;
    }

    /// <summary>
    /// 检查参数是否包含 shell 元字符
    /// </summary>
    private static bool ContainsShellMetacharacters(string? value)
    {
        // Null or empty input returns false, so it passes this check; otherwise a single
        // occurrence of any listed character is enough to reject the value.
        return !string.IsNullOrEmpty(value) && value.IndexOfAny(ShellMetacharacters) >= 0;
    }

    /// <summary>
    /// 镜像引用的规范形式：nerdctl 把 "nginx:1.27"、"library/nginx:1.27" 与 "docker.io/library/nginx:1.27" 视为同一镜像
    /// </summary>
    private static string NormalizeReference(string reference)
    {
        // Strips docker.io/ first and then library/, both case-sensitive. For example
        // "docker.io/library/nginx:1.27" becomes "library/nginx:1.27" and then "nginx:1.27", which
        // matches the plain short form; other registries are left as they are.
        var name = reference.StartsWith("docker.io/", StringComparison.Ordinal) ? reference["docker.io/".Length..] : reference;
        return name.StartsWith("library/", StringComparison.Ordinal) ? name["library/".Length..] : name;
    }

    /// <summary>
    /// 拉取容器镜像（使用nerdctl pull命令）
    /// </summary>
    /// <param name="imageName">镜像名称</param>
    /// <param name="logCallback">日志回调</param>
    /// <returns>是否成功</returns>
    public async Task<bool> PullImageAsync(string imageName, Action<string>? logCallback = null)
    {
        try
        {
            // Rejected names never reach the executor; the call returns false without running any
            // command.
            if (ContainsShellMetacharacters(imageName))
            {
                logCallback?.Invoke($"❌ 镜像名称包含非法字符: {imageName}");
                return false;
            }

            // 别名映射为公共可拉取的镜像名
            string pullName = ResolvePullImageName(imageName);

            // pull 优先用镜像站 / daocloud，回退官方名
            var candidates = BuildPullCandidates(pullName);
            // lastResult keeps the most recent failed pull so it can be reported if no candidate
            // works; pulledRef stays null until a pull succeeds.
            NerdctlResult? lastResult = null;
            string? pulledRef = null;

            foreach (var candidate in candidates)
            {
                // Chooses the log wording. A candidate that differs from both names is the mirror
                // reference, an alias pull is announced with the name it will be tagged as, and a
                // plain pull is logged bare.
                if (candidate != pullName && candidate != imageName)
                {
                    logCallback?.Invoke($"📥 拉取镜像: {candidate}（镜像站回退）");
                }
                else if (pullName != imageName)
                {
                    logCallback?.Invoke($"📥 拉取镜像: {candidate}（将标记为 {imageName}）");
                }
                else
                {
                    logCallback?.Invoke($"📥 拉取镜像: {candidate}");
                }

                var pullResult = await _nerdctlExecutor.ExecuteAsync($"pull {candidate}", logCallback);

                // The first successful candidate ends the loop, so the official name is not tried
                // when the mirror pull succeeds.
                if (pullResult.Success)
                {
                    pulledRef = candidate;
                    break;
                }

                lastResult = pullResult;
                NerdctlErrorHandler.HandleError(pullResult, logCallback, "镜像拉取");
            }

            // No candidate succeeded, so the last failure is passed to the error handler once more
            // before false is returned.
            if (pulledRef == null)
            {
                if (lastResult != null)
                {
                    NerdctlErrorHandler.HandleError(lastResult, logCallback, "镜像拉取");
                }

                return false;
            }

            // 拉取的是 library/ 或镜像站短名、与业务声明的 imageName 不同时，打标为期望名
            if (pulledRef != imageName)
            {
                // Trace: requested "sydario/postgres:15" becomes alias "postgres:15", and the
                // mirror pull of ".../library/postgres:15" succeeds. That reference is then tagged
                // "sydario/postgres:15" so later lookups by the requested name find it. A failed
                // tag fails the whole pull even though the image was downloaded.
                var tagResult = await _nerdctlExecutor.ExecuteAsync($"tag {pulledRef} {imageName}", logCallback);
                if (!tagResult.Success)
                {
                    NerdctlErrorHandler.HandleError(tagResult, logCallback, "镜像标记");
                    return false;
                }
            }

            logCallback?.Invoke($"✅ 镜像 {imageName} 拉取成功");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "拉取镜像时发生异常: {ImageName}", imageName);
            logCallback?.Invoke($"❌ 拉取镜像异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>构建 pull 候选列表：镜像站优先，再官方</summary>
    private static List<string> BuildPullCandidates(string pullName)
    {
        // The official name is always added last, so the list holds one entry when there is no
        // distinct mirror reference and two otherwise. The case-insensitive comparison keeps the
        // same reference from being tried twice.
        var result = new List<string>();
        var mirrorRef = ResolveMirrorPullName(pullName);
        if (mirrorRef != null && !mirrorRef.Equals(pullName, StringComparison.OrdinalIgnoreCase))
        {
            result.Add(mirrorRef);
        }

        result.Add(pullName);
        return result;
    }

    /// <summary>
    /// 将标准短名（library/xxx 或 xxx）解析为镜像站 ref（如 postgres:15 → docker.m.daocloud.io/library/postgres:15）。
    /// 其它 registry 前缀/已带 docker.io 的 ref 返回 null，只走官方。
    /// </summary>
    private static string? ResolveMirrorPullName(string pullName)
    {
        // Splits at the last colon, and lastColon > 0 means a tag is present; a name without one
        // gets "latest". For example "postgres:15" gives repo "postgres" and tag "15", while
        // "nginx" gives repo "nginx" and tag "latest".
        int lastColon = pullName.LastIndexOf(':');
        string repo = lastColon > 0 ? pullName[..lastColon] : pullName;
        string tag = lastColon > 0 ? pullName[(lastColon + 1)..] : "latest";

        // 已带 registry 域名或官方前缀 → 不走镜像站
        if (repo.Contains('.') || repo.StartsWith("docker.m.daocloud.io", StringComparison.OrdinalIgnoreCase))
        {
            // A dot in the repository part is taken as a registry host, e.g.
            // "docker.io/library/nginx", and such references get no mirror candidate.
            return null;
        }

        // 补全 library/ 前缀（官方镜像标准形式，daocloud 支持）
        if (!repo.Contains('/'))
        {
            // Single-segment names are official images, so "postgres" becomes "library/postgres";
            // names with a namespace such as "milvusdb/milvus" keep it unchanged.
            repo = $"library/{repo}";
        }

        // The result always carries an explicit tag; for example "milvusdb/milvus:v2.3.3" maps to
        // the mirror host followed by "/milvusdb/milvus:v2.3.3".
        return $"docker.m.daocloud.io/{repo}:{tag}";
    }

    /// <summary>
    /// 别名镜像名称到公共可拉取名称的映射
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> UpstreamImageAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sydario/postgres:15"] = "postgres:15",
            ["sydario/milvus:v2.3.3"] = "milvusdb/milvus:v2.3.3",
            ["sydario/ollama:0.32.15"] = "ollama/ollama:0.32.15"
        };

    /// <summary>
    /// 解析用于 nerdctl pull 的镜像名（别名映射）
    /// </summary>
    private static string ResolvePullImageName(string imageName)
    {
        // Lookup ignores case, so "SYDARIO/postgres:15" also maps to "postgres:15".
        if (UpstreamImageAliases.TryGetValue(imageName, out var upstream))
        {
            return upstream;
        }

        return imageName;
    }

    /// <summary>
    /// 加载容器镜像
    /// </summary>
    /// <param name="imagePath">镜像文件路径</param>
    /// <param name="targetImageName">目标镜像名称</param>
    /// <param name="logCallback">日志回调</param>
    /// <returns>是否成功</returns>
    public async Task<bool> LoadImageAsync(string imagePath, string targetImageName, Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke($"📦 加载镜像: {imagePath}");

            // The list includes the double quote, so the path cannot end the quotes it is wrapped
            // in below. The target name is checked as well because it is later placed unquoted in
            // the tag command.
            if (ContainsShellMetacharacters(imagePath) || ContainsShellMetacharacters(targetImageName))
            {
                logCallback?.Invoke("❌ 镜像路径或名称包含非法字符");
                return false;
            }

            // 1. 使用nerdctl load命令加载镜像
            var importCommand = $"load -i \"{imagePath}\"";
            // The load output is kept because it carries the name stored in the archive, which
            // decides whether a retag is needed.
            var result = await _nerdctlExecutor.ExecuteAsync(importCommand, logCallback);

            logCallback?.Invoke($"📋 导入命令: {importCommand}");
            logCallback?.Invoke($"📋 导入成功: {result.Success}");
            logCallback?.Invoke($"📋 导入输出长度: {result.Output?.Length ?? 0}");

            NerdctlErrorHandler.HandleError(result, logCallback, "导入");

            // 如果导入失败，尝试重试
            if (!result.Success && NerdctlErrorHandler.ShouldRetry(result))
            {
                // At most one retry is made, after a two-second pause, and only when the error
                // handler classifies the failure as retryable. The retry result replaces the first
                // one for all later steps.
                logCallback?.Invoke("⚠️ 导入失败，尝试重试...");
                logCallback?.Invoke($"💡 {NerdctlErrorHandler.GetRetrySuggestion(result)}");

                await Task.Delay(2000);

                logCallback?.Invoke("🔄 重试导入镜像...");
                result = await _nerdctlExecutor.ExecuteAsync(importCommand, logCallback);

                logCallback?.Invoke($"📋 重试导入成功: {result.Success}");
                logCallback?.Invoke($"📋 重试导入输出长度: {result.Output?.Length ?? 0}");

                NerdctlErrorHandler.HandleError(result, logCallback, "重试导入");
            }

            // 2. 如果导入成功，检查是否需要重命名镜像
            if (result.Success && !string.IsNullOrEmpty(result.Output))
            {
                // Example: output naming "docker.io/library/busybox:latest" with target
                // "busybox:latest" normalises both to "busybox:latest", so no retag happens. A
                // target of "sydario/busybox:1" differs and triggers tag and then rmi.
                var originalImageName = ExtractOriginalImageName(result.Output);
                logCallback?.Invoke($"📋 提取的原始镜像名称: {originalImageName}");

                // The extracted name is checked for metacharacters too, since it comes from
                // command output and goes unquoted into tag and rmi.
                if (!string.IsNullOrEmpty(originalImageName) && NormalizeReference(originalImageName) != NormalizeReference(targetImageName)
                    && !ContainsShellMetacharacters(originalImageName))
                {
                    logCallback?.Invoke($"🏷️ 重命名镜像: {originalImageName} -> {targetImageName}");

                    var renameResult = await _nerdctlExecutor.ExecuteAsync($"tag {originalImageName} {targetImageName}", logCallback);
                    if (renameResult.Success)
                    {
                        logCallback?.Invoke("✅ 镜像重命名成功");

                        // 删除原始镜像
                        logCallback?.Invoke($"🗑️ 删除原始镜像: {originalImageName}");
                        // The rmi result is not checked, so a failed removal does not change the
                        // outcome.
                        await _nerdctlExecutor.ExecuteAsync($"rmi {originalImageName}", logCallback);
                    }
                    else
                    {
                        logCallback?.Invoke("⚠️ 镜像重命名失败，但导入成功");
                    }
                }
            }

            // 3. 验证镜像是否可用
            if (result.Success)
            {
                logCallback?.Invoke($"🔍 验证镜像可用性...");

                // A successful load still returns false when the target name is not listed
                // afterwards. This happens, for example, when the rename was skipped or failed and
                // the archive used another name.
                var imageExists = await ImageExistsAsync(targetImageName, logCallback);
                if (imageExists)
                {
                    logCallback?.Invoke($"✅ 镜像 {targetImageName} 加载并验证成功");
                    return true;
                }
                else
                {
                    logCallback?.Invoke($"⚠️ 镜像导入成功但验证失败");
                    return false;
                }
            }
            else
            {
                logCallback?.Invoke("❌ 镜像加载失败");
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载镜像时发生异常: {ImagePath}", imagePath);
            logCallback?.Invoke($"❌ 加载镜像异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 从导入输出中提取原始镜像名称
    /// </summary>
    /// <param name="importOutput">导入命令输出</param>
    /// <returns>原始镜像名称</returns>
    private string ExtractOriginalImageName(string importOutput)
    {
        // Returns empty when no name can be found, which makes the caller skip renaming.
        if (string.IsNullOrEmpty(importOutput))
            return string.Empty;

        try
        {
            var lines = importOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // 查找 unpacking 行，提取镜像名称（如：unpacking docker.io/library/busybox:latest (sha256:...)）
            foreach (var line in lines)
            {
                // First pass: for a line such as "unpacking docker.io/library/busybox:latest
                // (sha256:...)" the token right after "unpacking" is returned.
                if (line.Contains("unpacking") && line.Contains("sha256:"))
                {
                    var parts = line.Split(' ');
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        if (parts[i] == "unpacking" && i + 1 < parts.Length)
                        {
                            return parts[i + 1];
                        }
                    }
                }
            }

            // 查找包含镜像名称的行（如：docker.io/library/busybox:latest）
            foreach (var line in lines)
            {
                // Fallback pass: returns the first space-separated token containing docker.io/ or
                // library/, so names in other namespaces are found only through an unpacking line.
                if (line.Contains("docker.io/") || line.Contains("library/"))
                {
                    var parts = line.Split(' ');
                    foreach (var part in parts)
                    {
                        if (part.Contains("docker.io/") || part.Contains("library/"))
                        {
                            return part;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Parsing errors are logged and turn into an empty result instead of failing the load.
            _logger.LogError(ex, "提取原始镜像名称时发生异常");
        }

        return string.Empty;
    }

    /// <summary>
    /// 删除容器镜像
    /// </summary>
    /// <param name="imageName">镜像名称</param>
    /// <returns>是否成功</returns>
    public async Task<bool> RemoveImageAsync(string imageName)
    {
        try
        {
            _logger.LogInformation("删除镜像: {ImageName}", imageName);

            // Rejected names return false without a log entry or a command; this method takes no
            // callback.
            if (ContainsShellMetacharacters(imageName))
            {
                return false;
            }

            // The result is whatever rmi reports; no existence check is made first.
            var result = await _nerdctlExecutor.ExecuteAsync($"rmi {imageName}");
            return result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除镜像时发生异常: {ImageName}", imageName);
            return false;
        }
    }

    /// <summary>
    /// 检查镜像是否存在
    /// </summary>
    /// <param name="imageName">镜像名称</param>
    /// <param name="logCallback">日志回调</param>
    /// <returns>是否存在</returns>
    public async Task<bool> ImageExistsAsync(string imageName, Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke($"🔍 检查镜像: {imageName}");

            // 使用nerdctl images命令检查镜像是否存在
            var command = $"images";
            // Runs plain images with no filter, so the whole list is fetched and searched here.
            var result = await _nerdctlExecutor.ExecuteAsync(command, logCallback);

            logCallback?.Invoke($"📋 镜像列表命令执行成功: {result.Success}");
            logCallback?.Invoke($"📋 镜像列表输出长度: {result.Output?.Length ?? 0}");

            // Empty output counts as not found whatever the command result; the success flag is
            // only logged.
            if (string.IsNullOrEmpty(result.Output))
            {
                logCallback?.Invoke($"📋 镜像列表为空");
                return false;
            }

            // 解析镜像列表
            var lines = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var processedLines = lines.Select(line => line.Trim()).Where(line => !string.IsNullOrEmpty(line)).ToList();
            logCallback?.Invoke($"📋 处理后的镜像行数: {processedLines.Count}");

            // 收集所有镜像名称
            var imageNames = new List<string>();
            // Index 0 is skipped as the header row. Each later row with at least two columns
            // yields repository:tag; for example "nginx  1.27  abc123 ..." gives "nginx:1.27".
            for (int i = 1; i < processedLines.Count; i++)
            {
                var parts = processedLines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    var repository = parts[0];
                    var tag = parts[1];
                    var fullImage = $"{repository}:{tag}";
                    imageNames.Add(fullImage);
                    logCallback?.Invoke($"📋 发现镜像: {fullImage}");
                }
            }

            // 检查镜像是否存在（忽略大小写的完整名称匹配）
            var imageExists = imageNames.Any(img =>
                img.Equals(imageName, StringComparison.OrdinalIgnoreCase));

            // Matching is exact apart from case, with no docker.io/ or library/ normalisation
            // here, so "nginx:1.27" and "docker.io/library/nginx:1.27" count as different names.
            logCallback?.Invoke($"📋 镜像 {imageName} 存在: {imageExists}");
            return imageExists;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查镜像是否存在时发生异常: {ImageName}", imageName);
            logCallback?.Invoke($"❌ 检查镜像异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 列出所有镜像
    /// </summary>
    /// <returns>镜像列表</returns>
    public async Task<List<ImageInfo>> ListImagesAsync()
    {
        // Created before the try so that a failed command or an exception still returns an empty
        // list rather than null.
        var images = new List<ImageInfo>();

        try
        {
            var result = await _nerdctlExecutor.ExecuteAsync("images --format table");
            if (result.Success)
            {
                // Splits on \n only, and Trim below removes a trailing \r; index 0 is the header.
                var lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i < lines.Length; i++) // 跳过表头
                {
                    var line = lines[i].Trim();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Rows that parse to null are dropped rather than aborting the listing.
                        var imageInfo = ParseImageInfo(line);
                        if (imageInfo != null)
                        {
                            images.Add(imageInfo);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "列出镜像时发生异常");
        }

        return images;
    }

    /// <summary>
    /// 解析镜像信息
    /// </summary>
    /// <param name="line">镜像信息行</param>
    /// <returns>镜像信息</returns>
    private ImageInfo? ParseImageInfo(string line)
    {
        try
        {
            // At least three whitespace-separated tokens are required, giving repository, tag and
            // ID.
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3)
            {
                var repository = parts[0];
                var tag = parts[1];
                // Columns are set apart by runs of spaces; SIZE (the sixth) holds a space itself.
                var columns = System.Text.RegularExpressions.Regex.Split(line, @"\s{2,}|\t");
                var size = columns.Length > 5 ? columns[5] : "";
                // Created is set to the time of parsing, not read from the row.
                return new ImageInfo
                {
                    Id = parts.Length > 2 ? parts[2] : "",
                    Repository = repository,
                    Tag = tag,
                    Size = size,
                    Created = DateTime.Now
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "解析镜像信息时发生异常: {Line}", line);
        }

        return null;
    }
}
