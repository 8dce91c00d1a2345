/*
 * Runs nerdctl commands through the injected executor to start, stop, remove, inspect, list, read
 * logs from and create containers, and interprets the results. Each public method builds a command
 * string, awaits the executor, and reads its Success flag and text output. Any exception is logged
 * and turned into false, null, an empty list or a bracketed placeholder string, so callers never
 * see an exception. The ps text output is parsed by three private parsers, each reading columns at
 * different positions. Creation appends arguments from the injected customizers after the image
 * name, and the customizers can also supply the text of a creation error message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Net.Internal;
using WslContainerd.Net.Utils;

namespace WslContainerd.Net;

/// <summary>
/// 容器生命周期管理器实现
/// </summary>
internal sealed class ContainerLifecycleManager : IContainerLifecycleManager
{
    /// <summary>
    /// Receives exception details and informational entries; the optional logCallback parameters
    /// are a separate channel that reports progress back to the caller.
    /// </summary>
    private readonly IWslContainerdLogger _logger;
    private readonly INerdctlExecutor _nerdctlExecutor;
    /// <summary>
    /// Consulted in list order by BuildNerdctlRunCommand and GetContainerCreationErrorMessage; in
    /// both, the first customizer that returns a non-empty string wins.
    /// </summary>
    private readonly IReadOnlyList<IContainerRunCustomizer> _runCustomizers;


    public ContainerLifecycleManager(
        IWslContainerdLogger logger,
        INerdctlExecutor nerdctlExecutor,
        IEnumerable<IContainerRunCustomizer>? runCustomizers)
    {
        _logger = logger;
        _nerdctlExecutor = nerdctlExecutor;
        // A null sequence becomes an empty list, so later loops need no null check. ToList
        // enumerates the injected sequence once, at construction.
        _runCustomizers = runCustomizers?.ToList() ?? new List<IContainerRunCustomizer>();
    }

    /// <summary>
    /// 启动容器
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <param name="logCallback">日志回调</param>
    /// <returns>启动是否成功</returns>
    public async Task<bool> StartContainerAsync(string containerName, Action<string>? logCallback = null)
    {
        // The caller only gets a bool: true when the executor reports Success, otherwise false.
        // Failure details reach the caller only through logCallback, via NerdctlErrorHandler or
        // the exception branch.
        try
        {
            logCallback?.Invoke($"▶️ 启动容器: {containerName}");
            //nerdctl start CONTAINER
            var result = await _nerdctlExecutor.ExecuteAsync($"start {containerName}", logCallback);

            if (result.Success)
            {
                logCallback?.Invoke($"✅ 容器 {containerName} 启动成功");
                return true;
            }
            else
            {
                // 使用错误处理器解析错误
                NerdctlErrorHandler.HandleError(result, logCallback, "容器启动");
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "启动容器时发生异常: {ContainerName}", containerName);
            logCallback?.Invoke($"❌ 启动容器异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 停止容器
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <returns>停止是否成功</returns>
    public async Task<bool> StopContainerAsync(string containerName)
    {
        // Reports only the executor's Success flag. Output is ignored, and no callback is offered.
        try
        {
            _logger.LogInformation("停止容器: {ContainerName}", containerName);
            //nerdctl stop CONTAINER
            var result = await _nerdctlExecutor.ExecuteAsync($"stop {containerName}");

            return result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "停止容器时发生异常: {ContainerName}", containerName);
            return false;
        }
    }

    /// <summary>
    /// 删除容器
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <returns>删除是否成功</returns>
    public async Task<bool> RemoveContainerAsync(string containerName)
    {
        // The -f flag asks nerdctl to remove the container even if it is running. The result is
        // again just the Success flag.
        try
        {
            _logger.LogInformation("删除容器: {ContainerName}", containerName);
            //nerdctl rm -f CONTAINER
            var result = await _nerdctlExecutor.ExecuteAsync($"rm -f {containerName}");

            return result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除容器时发生异常: {ContainerName}", containerName);
            return false;
        }
    }

    /// <summary>
    /// 检查容器是否在运行
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <param name="logCallback">日志回调</param>
    /// <returns>容器是否在运行</returns>
    public async Task<bool> IsContainerRunningAsync(string containerName, Action<string>? logCallback = null)
    {
        // Runs ps without -a, so the table lists running containers. The answer depends on finding
        // a row for this name whose text contains "Up".
        try
        {
            logCallback?.Invoke($"🔍 检查容器运行状态: {containerName}");

            // nerdctl ps --filter name=CONTAINER
            var result = await _nerdctlExecutor.ExecuteAsync($"ps --filter name={containerName} --format table", logCallback);
            // A failed command and empty output both read as "not running", not as an error.
            if (!result.Success || string.IsNullOrEmpty(result.Output))
            {
                logCallback?.Invoke($"📋 无法获取容器列表");
                return false;
            }

            // 解析表格输出，查找容器状态
            var lines = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the output length is reported to the callback, not the table itself.
            logCallback?.Invoke($"📋 容器列表输出长度: {result.Output.Length}");

            // The header row is not skipped. Its last column is "NAMES", so it matches only a
            // container of that exact name.
            foreach (var line in lines)
            {

                // Matching compares the last column (NAMES) of each table row with containerName;
                // the first matching row wins.
                var lineParts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // The "Up" test below is a case-sensitive substring check on the whole row. For a
                // row ending "Up 17 seconds  web" with containerName "web", the last part matches
                // and the method returns true.
                if (lineParts.Length > 0 && lineParts[lineParts.Length - 1] == containerName)
                {
                    // 检查状态是否包含 "Up"
                    if (line.Contains("Up"))
                    {
                        logCallback?.Invoke($"✅ 容器 {containerName} 正在运行");
                        return true;
                    }
                    else
                    {
                        logCallback?.Invoke($"📋 容器 {containerName} 状态: {line}");
                        return false;
                    }
                }

            }

            // Reached when no row's last column equals the name, including when the filter matched
            // only containers whose names merely contain it.
            logCallback?.Invoke($"❌ 容器 {containerName} 未在容器列表中找到");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查容器运行状态时发生异常: {ContainerName}", containerName);
            logCallback?.Invoke($"❌ 检查容器运行状态异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 检查容器是否存在
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <returns>容器是否存在</returns>
    public async Task<bool> ContainerExistsAsync(string containerName)
    {
        // The quick ps -a -q check ends early when no name matches. When IDs come back,
        // GetContainerInfoAsync runs the same ps query again and then inspects each ID.
        try
        {
            // 首先尝试通过过滤器检查容器是否存在
            var filterCommand = $"ps -a -q --filter name={containerName}";
            var filterResult = await _nerdctlExecutor.ExecuteAsync(filterCommand);

            // An executor failure reads as "does not exist".
            if (!filterResult.Success)
            {
                return false;
            }

            if (string.IsNullOrEmpty(filterResult.Output))
            {
                return false;
            }

            // Splits on '\n' only; Trim removes any trailing '\r' and surrounding spaces from each
            // ID.
            var containerIds = filterResult.Output
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(container => container.Trim())
                .Where(container => !string.IsNullOrEmpty(container))
                .ToList();
            // The filter matches names that contain containerName; GetContainerInfoAsync keeps
            // only the container with exactly that name.
            return containerIds.Any() && await GetContainerInfoAsync(containerName) != null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查容器是否存在时发生异常: {ContainerName}", containerName);
            return false;
        }
    }

    /// <summary>
    /// 获取容器信息
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <returns>容器信息，不存在返回null</returns>
    public async Task<ContainerInfo?> GetContainerInfoAsync(string containerName)
    {
        // Tries two strategies in turn. The first uses ps -a -q plus inspect on each ID. The
        // second parses the plain ps table, which lists running containers only.
        try
        {
            // 首先使用 -q 选项获取容器 ID 列表
            var idsResult = await _nerdctlExecutor.ExecuteAsync($"ps -a -q --filter name={containerName}");

            if (idsResult.Success && !string.IsNullOrEmpty(idsResult.Output))
            {
                var containerIds = idsResult.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                // IDs are inspected in output order, and the first whose inspect text has a
                // matching Name field is returned. For containerName "web", the pattern matches
                // "Name": "web" and "Name":"/web". Regex.Escape makes characters such as '.'
                // literal. The result has a fixed Image of "Unknown" and Created set to the query
                // time. Its Status and State are "running" or "created", taken from
                // IsContainerRunningAsync, which is called without a callback.
                foreach (var containerId in containerIds)
                {
                    // Trimming removes a trailing '\r' left by CRLF output before the ID is put
                    // into the inspect command.
                    var trimmedId = containerId.Trim();
                    if (string.IsNullOrEmpty(trimmedId))
                        continue;

                    // 使用 inspect 命令获取容器详细信息
                    var inspectResult = await _nerdctlExecutor.ExecuteAsync($"inspect {trimmedId}");

                    // The inspect output is searched for a "Name" field equal to containerName, so
                    // similarly named containers matched by the filter are skipped.
                    if (inspectResult.Success && System.Text.RegularExpressions.Regex.IsMatch(inspectResult.Output,
                        "\"Name\"\\s*:\\s*\"/?" + System.Text.RegularExpressions.Regex.Escape(containerName) + "\""))
                    {
                        // 解析容器状态
                        var isRunning = await IsContainerRunningAsync(containerName);

                        // 创建基本的容器信息
                        return new ContainerInfo
                        {
                            Id = trimmedId,
                            Image = "Unknown",
                            Name = containerName,
                            Status = isRunning ? "running" : "created",
                            State = isRunning ? "running" : "created",
                            Created = DateTime.Now,
                            Ports = ""
                        };
                    }
                }
            }

            // 如果上面的方法失败，回退到原始方法
            var result = await _nerdctlExecutor.ExecuteAsync($"ps --filter name={containerName} --format table");

            // This fallback runs when the first strategy found nothing, for example when the ID
            // query failed or no inspect output matched.
            if (result.Success && !string.IsNullOrEmpty(result.Output))
            {
                // The loop below starts at index 1 to skip the header. Lines split on '\n' keep
                // any '\r', which the Trim at 267 removes.
                var lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                // 跳过标题行
                for (int i = 1; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (string.IsNullOrEmpty(line))
                        continue;

                    // ParseContainerInfo may return rows for other containers, so the exact Name
                    // comparison below decides the match.
                    var containerInfo = ParseContainerInfo(line);
                    if (containerInfo != null && containerInfo.Name == containerName)
                    {
                        return containerInfo;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and the method falls through to null, so callers cannot tell
            // an error from an absent container.
            _logger.LogError(ex, "获取容器信息时发生异常: {ContainerName}", containerName);
        }

        // Null means neither strategy produced a container whose name equals containerName
        // exactly.
        return null;
    }

    /// <summary>
    /// 解析 ps 命令的输出行
    /// </summary>
    private ContainerInfo? ParseContainerInfoFromPs(string line)
    {
        // Used only by ListContainersAsync for the rows of the default ps -a output.
        try
        {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Fields are split on whitespace, so columns that themselves contain spaces (command,
            // created time, status such as "Up 17 seconds") spread over several parts; only the
            // first two and the last part are used, and the status is read from the columns
            // separated by several spaces.
            if (parts.Length >= 7)
            {
                // ps 输出格式: CONTAINER ID IMAGE STATUS NAMES
                var id = parts[0];
                // Longer IDs are cut to their first 12 characters; shorter ones are kept as they
                // are.
                if (id.Length > 12)
                    id = id.Substring(0, 12);

                var image = parts[1];
                // 列之间以多个空格分隔，STATUS 为第五列
                var columns = System.Text.RegularExpressions.Regex.Split(line, @"\s{2,}|\t");
                // Splitting on runs of two or more spaces, or on tabs, keeps multi-word columns
                // whole. In the sample row "id  image  \"cmd\"  23 seconds ago  Up 17 seconds
                // ports  web" the columns are id, image, cmd, "23 seconds ago", "Up 17 seconds",
                // ports and web, so columns[4] is "Up 17 seconds". With fewer than six columns,
                // the second-to-last whitespace part is used instead.
                var status = columns.Length >= 6 ? columns[4] : parts[parts.Length - 2];
                // State (set below) is the lowercased full status, for example "up 17 seconds",
                // not a single keyword.
                var name = parts[parts.Length - 1];

                return new ContainerInfo
                {
                    Id = id,
                    Image = image,
                    Status = status,
                    Name = name,
                    State = status.ToLower(),
                    Created = DateTime.Now,
                    Ports = ""
                };
            }
        }
        catch (Exception ex)
        {
            // On an exception the row is logged and skipped by returning null.
            _logger.LogError(ex, "解析容器信息时发生异常: {Line}", line);
        }

        // Also returns null for rows with fewer than seven whitespace-separated parts.
        return null;
    }

    /// <summary>
    /// 解析容器信息行
    /// </summary>
    private ContainerInfo? ParseContainerInfo(string line)
    {
        // Used by the fallback in GetContainerInfoAsync. It picks fields by fixed position among
        // the whitespace-separated parts, so it depends on the caller's check that Name equals the
        // requested name.
        try
        {
            // 按空格和制表符分割
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            // With seven or more parts, positions 4, 5 and 6 become Status, Ports and Name. With
            // four to six parts, positions 2 and 3 become Status and Name. Ports is filled there
            // only when a fifth part exists.
            if (parts.Length >= 7)
            {
                // 标准格式: CONTAINER ID, IMAGE, STATUS, PORTS, NAMES
                return new ContainerInfo
                {
                    Id = parts[0],
                    Image = parts[1],
                    Status = parts[4],
                    Name = parts[6],
                    State = parts[4].ToLower(),
                    Created = DateTime.Now, // 简化处理
                    Ports = parts[5]
                };
            }
            else if (parts.Length >= 4)
            {
                // 简化格式
                return new ContainerInfo
                {
                    Id = parts[0],
                    Image = parts[1],
                    Status = parts.Length > 2 ? parts[2] : "Unknown",
                    Name = parts.Length > 3 ? parts[3] : "Unknown",
                    State = parts.Length > 2 ? parts[2].ToLower() : "unknown",
                    Created = DateTime.Now,
                    Ports = parts.Length > 4 ? parts[4] : ""
                };
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and the row yields null.
            _logger.LogError(ex, "解析容器信息时发生异常: {Line}", line);
        }

        // Rows with fewer than four parts also yield null.
        return null;
    }

    /// <summary>
    /// 列出所有容器
    /// </summary>
    /// <returns>容器列表</returns>
    public async Task<List<ContainerInfo>> ListContainersAsync()
    {
        // The list is created before the try, so the method never returns null. It returns an
        // empty list on failure and, if an exception occurs midway, the rows parsed so far.
        var containers = new List<ContainerInfo>();

        try
        {
            // Uses nerdctl's default ps -a layout, which ParseContainerInfoFromPs expects.
            var result = await _nerdctlExecutor.ExecuteAsync("ps -a");

            if (result.Success && !string.IsNullOrEmpty(result.Output))
            {
                // Blank lines are dropped here. Index 0 is taken to be the header and is skipped
                // by the loop below.
                var lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                // 跳过标题行
                for (int i = 1; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (string.IsNullOrEmpty(line))
                        continue;

                    // Rows the parser rejects, such as those with fewer than seven parts, are
                    // silently left out.
                    var container = ParseContainerInfoFromPs(line);
                    if (container != null)
                    {
                        containers.Add(container);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged without being rethrown, and the partial list is returned.
            _logger.LogError(ex, "列出容器时发生异常");
        }

        return containers;
    }

    /// <summary>
    /// 获取容器日志
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <param name="tail">行数</param>
    /// <returns>容器日志</returns>
    public async Task<string> GetContainerLogsAsync(string containerName, int tail = 100)
    {
        // First looks for a running container whose name matches the filter, reading logs by its
        // ID. Otherwise it reads logs by name. Every path returns text: cleaned log lines or a
        // bracketed placeholder.
        try
        {
            // 获取运行中容器ID
            var idsResult = await _nerdctlExecutor.ExecuteAsync(
                $"ps -q --filter name={containerName} --filter status=running");
            // Both filters apply together, so only running containers whose names match are
            // returned.
            if (idsResult.Success && !string.IsNullOrEmpty(idsResult.Output))
            {
                var containerIds = idsResult.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Can be zero when the output holds only line breaks, in which case the method
                // falls through to the by-name query.
                if (containerIds.Length > 0)
                {
                    // When several running containers match the filter, only the first listed ID
                    // is used.
                    var containerId = containerIds[0].Trim();
                    // 使用 container logs 查询容器日志
                    var result = await _nerdctlExecutor.ExecuteAsync($"logs --tail {tail} {containerId}");
                    // A failed logs command on a found ID returns the failure placeholder
                    // directly; the by-name fallback is not tried.
                    if (result.Success)
                    {
                        
                        if (!string.IsNullOrEmpty(result.Output))
                        {
                            // Output that is all non-printable characters or whitespace cleans to
                            // an empty string and is reported as empty logs.
                            var cleaned = CleanLogOutput(result.Output);
                            if (string.IsNullOrWhiteSpace(cleaned))
                            {
                                return "[容器日志为空]";
                            }
                            else
                            {
                                return cleaned;
                            }
                        }
                        else
                        {
                            return "[容器日志为空]";
                        }
                    }
                    else
                    {
                        
                        return "[容器日志获取失败]";
                    }
                }
            }
            // 回退到按名称查询容器日志
            var fallbackResult = await _nerdctlExecutor.ExecuteAsync($"logs --tail {tail} {containerName}");
            // Reached when no running container matched, for example for a stopped container,
            // which is then looked up by name.
            if (fallbackResult.Success)
            {
                if (!string.IsNullOrEmpty(fallbackResult.Output))
                {
                    var cleaned = CleanLogOutput(fallbackResult.Output);
                    return string.IsNullOrWhiteSpace(cleaned) ? "[容器日志为空]" : cleaned;
                }
                return "[容器日志为空]";
            }
            // Unlike the ID path, this failure message includes the executor's error text.
            return $"[容器日志获取失败: {fallbackResult.Error}]";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取容器日志时发生异常: {ContainerName}", containerName);
            // Exceptions are logged and turned into a placeholder, so the method never throws.
            return "[容器日志获取异常]";
        }
    }

    /// <summary>
    /// 获取所有容器信息
    /// </summary>
    /// <returns>容器信息列表</returns>
    public async Task<List<ContainerInfo>?> GetAllContainersAsync()
    {
        // Unlike ListContainersAsync, this returns null when the command fails or returns nothing.
        // When the command succeeds but no row parses, it returns an empty list.
        try
        {
            // Requests the table format, whose multi-space column alignment ParseContainerLine
            // relies on to read the full status column.
            var result = await _nerdctlExecutor.ExecuteAsync($"ps -a --format table");

            if (!result.Success || string.IsNullOrEmpty(result.Output))
            {
                _logger.LogWarning("无法获取容器列表");
                return null;
            }

            var containers = new List<ContainerInfo>();
            // Splitting on '\r' and '\n' with RemoveEmptyEntries handles CRLF output; the loop
            // below starts at index 1 to skip the header.
            var lines = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // 跳过标题行
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (string.IsNullOrEmpty(line))
                    continue;

                // The per-row try lets one bad row be logged and skipped while the remaining rows
                // are still parsed.
                try
                {
                    var container = ParseContainerLine(line);
                    if (container != null)
                    {
                        containers.Add(container);
                    }
                }
                catch (Exception parseEx)
                {
                    _logger.LogWarning("解析容器行时发生异常: {Line}, {Error}", line, parseEx.Message);
                }
            }

            return containers;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取所有容器信息时发生异常");
            return null;
        }
    }

    /// <summary>
    /// 解析容器行信息 - 简用的Docker ps格式
    /// </summary>
    private ContainerInfo? ParseContainerLine(string line)
    {
        // nerdctl ps -a输出格式示例:
        // CONTAINER ID    IMAGE                   COMMAND         CREATED         STATUS          PORTS       NAMES
        // 29ad995ae88b    ollama/ollama:latest    "/bin/ollama serv..."  23 seconds ago  Up 17 seconds   0.0.0.0:11434->11434/tcp   ollama

        try
        {
            // 按空格分割，但需要处理列对齐
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Splits on spaces only, so tabs stay inside parts. Rows with fewer than four parts
            // are rejected.
            if (parts.Length < 4)
            {
                return null;
            }

            // Only Id and Image are set unconditionally; Status, State and Name may stay at their
            // defaults.
            var container = new ContainerInfo();

            // 容器ID（第一个字段）
            container.Id = parts[0];

            if (parts.Length > 1)
            {
                // 图片名称（第二个字段）
                container.Image = parts[1];
            }

            

            // Always true here, since rows with fewer than four parts were rejected above.
            if (parts.Length >= 3)
            {
                // 查找状态字段
                // 状态关键词：Up, Exited, Created, Running, Stopped, Paused
                var statusIndex = -1;
                // Scans from the third part for the first status keyword, e.g. in the sample row
                // "Up" is found; the name is taken from the last part because the status spans
                // several words.
                for (int i = 2; i < parts.Length; i++)
                {
                    var part = parts[i];
                    // Keyword matching is exact and case-sensitive, so "up" or "exited(0)" would
                    // not match.
                    if (part == "Up" || part == "Exited" || part == "Created" || part == "Running" || part == "Stopped" || part == "Paused")
                    {
                        statusIndex = i;
                        break;
                    }
                }

                if (statusIndex >= 0)
                {
                    // Finds the column, split on two or more spaces or tabs, that equals the
                    // keyword or starts with it plus a space. In the sample row, "Up" gives Status
                    // "Up 17 seconds" and State "Up".
                    var statusColumn = System.Text.RegularExpressions.Regex.Split(line, @"\s{2,}|\t")
                        .FirstOrDefault(col => col == parts[statusIndex] || col.StartsWith(parts[statusIndex] + " "));
                    container.Status = statusColumn ?? parts[statusIndex];
                    container.State = parts[statusIndex];

                    // 容器名称在最后一列
                    if (statusIndex + 1 < parts.Length)
                    {
                        // When the keyword is the last part, Name is not set and keeps its
                        // default.
                        container.Name = parts[parts.Length - 1];
                    }
                }
                else
                {
                    // 简单情况：倒数第二个字段作为状态，最后一个字段作为名称
                    if (parts.Length >= 2)
                    {
                        // Used when no keyword is found: the second-to-last part is both Status
                        // and State, and the last part is Name.
                        container.Status = parts[parts.Length - 2];
                        container.State = parts[parts.Length - 2];
                        container.Name = parts[parts.Length - 1];
                    }
                }
            }

            // Created is the time of parsing, not the container's creation time.
            container.Created = DateTime.Now; // 简化处理
            return container;
        }
        catch (Exception ex)
        {
            // Errors are logged as warnings and the row yields null.
            _logger.LogWarning("解析容器行失败: {Line}, {Error}", line, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 创建容器
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <param name="imageName">镜像名称</param>
    /// <param name="environment">环境变量</param>
    /// <param name="ports">端口映射</param>
    /// <param name="volumes">卷映射</param>
    /// <param name="logCallback">日志回调</param>
    /// <returns>创建是否成功</returns>
    public async Task<bool> CreateContainerAsync(string containerName, string imageName,
        Dictionary<string, string>? environment = null,
        Dictionary<string, string>? ports = null,
        Dictionary<string, string>? volumes = null,
        Action<string>? logCallback = null)
    {
        // Builds the run command, logs it and runs it through the executor. On failure, it reports
        // success anyway when a container with exactly this name can be found. Otherwise it turns
        // the error into a readable message.
        try
        {
            logCallback?.Invoke($"🔨 创建容器: {containerName}");

            // 构建 nerdctl 命令（与 Docker 命令类似）
            var dockerCommand = BuildNerdctlRunCommand(containerName, imageName, environment, ports, volumes);

            // The full command is echoed to both the callback and the logger, including
            // environment values.
            logCallback?.Invoke($"📋 执行命令: {dockerCommand}");
            _logger.LogInformation("执行nerdctl命令: {Command}", dockerCommand);

            // 记录环境变量（如果有）
            if (environment != null && environment.Count > 0)
            {
                // Environment variables are logged as key=value pairs joined by commas.
                _logger.LogInformation("环境变量: {Environment}",
                    string.Join(", ", environment.Select(e => $"{e.Key}={e.Value}")));
            }

            // 记录卷映射（如果有）
            if (volumes != null && volumes.Count > 0)
            {
                _logger.LogInformation("卷挂载: {Volumes}",
                    string.Join(", ", volumes.Select(v => $"{v.Key}:{v.Value}")));
            }

            // The callback is passed to the executor, so its progress output also reaches the
            // caller.
            var result = await _nerdctlExecutor.ExecuteAsync(dockerCommand, logCallback);

            // The original result is kept even if success becomes true, since its Error and
            // ExitCode feed the failure message.
            var success = result.Success;
            if (!success)
            {
                // 兼容性处理：同名容器已存在时视为成功（避免误删已在使用的容器）
                success = await GetContainerInfoAsync(containerName) != null;
            }

            // After a failed run, success here means GetContainerInfoAsync found a container with
            // exactly this name.
            if (success)
            {
                logCallback?.Invoke($"✅ 容器 {containerName} 创建成功");
                return true;
            }
            else
            {
                // 构建详细的错误信息
                var errorMessage = GetContainerCreationErrorMessage(result.Error, result.ExitCode, containerName);
                // GetContainerCreationErrorMessage works on the executor's raw error text and exit
                // code.
                logCallback?.Invoke($"❌ 容器创建失败: {errorMessage}");

                // 记录详细信息用于debug
                _logger.LogError("容器创建失败: {ContainerName}, 错误: {Error}, 退出码: {ExitCode}",
                    containerName, errorMessage, result.ExitCode);

                // Failure details go to both the callback and the error log before false is
                // returned.
                return false;
            }
        }
        catch (Exception ex)
        {
            // Exceptions, including any from GetContainerInfoAsync, end as false plus a callback
            // message.
            _logger.LogError(ex, "创建容器时发生异常: {ContainerName}", containerName);
            logCallback?.Invoke($"❌ 创建容器异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 构建 nerdctl 运行命令
    /// </summary>
    /// <param name="containerName">容器名称</param>
    /// <param name="imageName">镜像名称</param>
    /// <param name="environment">环境变量</param>
    /// <param name="ports">端口映射</param>
    /// <param name="volumes">卷映射</param>
    /// <returns>nerdctl 命令</returns>
    private string BuildNerdctlRunCommand(string containerName, string imageName,
        Dictionary<string, string>? environment = null,
        Dictionary<string, string>? ports = null,
        Dictionary<string, string>? volumes = null)
    {
        // Arguments are added in a fixed order: --name, --network host, -e pairs, -v pairs, the
        // image, then customizer arguments. For name "web", image "app:latest", env {MODE: prod}
        // and volume {C:\data: /srv}, the result is run -d --name web --network host -e MODE=prod
        // -v "/mnt/c/data:/srv" app:latest.
        var command = $"run -d --name {containerName}";

        if (imageName.Contains("ollama", StringComparison.OrdinalIgnoreCase))
        {
            // This branch only writes a log line; it adds no flag to the command.
            _logger.LogInformation("Ollama container {ContainerName}: skipping GPU (WSL2 compatibility)", containerName);
        }

        // 添加网络配置
        command += $" --network host";

        // 添加环境变量
        if (environment != null && environment.Count > 0)
        {
            // Keys are inserted as they are; only the values pass through EscapeEnvironmentValue.
            foreach (var env in environment)
            {
                // 处理环境变量中的特殊字符
                var escapedValue = EscapeEnvironmentValue(env.Value);
                command += $" -e {env.Key}={escapedValue}";
            }
        }

        

        // 添加卷映射
        if (volumes != null && volumes.Count > 0)
        {
            // Each dictionary key is the host path, converted to a /mnt form when it has a drive
            // letter. Each value is the container path, and the whole pair is wrapped in double
            // quotes.
            foreach (var volume in volumes)
            {
                // 转换 Windows 路径为 WSL 路径
                var wslPath = ConvertWindowsPathToWslPath(volume.Key);

                // 添加卷映射
                command += $" -v \"{wslPath}:{volume.Value}\"";
            }
        }

        // 添加镜像名称
        command += $" {imageName}";

       

        // Select is lazy, so customizers after the first one with a non-empty result are never
        // called. The chosen text goes after the image name, where nerdctl passes it to the
        // container.
        var postImageArguments = _runCustomizers
            .Select(c => c.GetPostImageArguments(imageName, containerName))
            .FirstOrDefault(a => !string.IsNullOrEmpty(a));

        // When no customizer supplies arguments, the command ends with the image name.
        if (!string.IsNullOrEmpty(postImageArguments))
        {
            command += $" {postImageArguments}";
        }

        return command;
    }

    /// <summary>
    /// 将 Windows 路径转换为 WSL 路径
    /// </summary>
    /// <param name="windowsPath">Windows 路径</param>
    /// <returns>WSL 路径</returns>
    private string ConvertWindowsPathToWslPath(string windowsPath)
    {
        // Null or empty input is returned unchanged. Paths already starting with /mnt/ are
        // returned before quotes are trimmed. C:\Users\me\data becomes /mnt/c/Users/me/data: the
        // drive letter is lowercased and backslashes become slashes.
        if (string.IsNullOrEmpty(windowsPath))
            return windowsPath;

        // 如果已经是 WSL 路径，直接返回
        if (windowsPath.StartsWith("/mnt/"))
            return windowsPath;

        // 移除引号
        windowsPath = windowsPath.Trim('"', '\'');

        // 检查是否是 Windows 路径（第二个字符为冒号）
        if (windowsPath.Length >= 2 && windowsPath[1] == ':')
        {
            // 提取驱动器字母
            var driveLetter = windowsPath[0].ToString().ToLower();

            // 将反斜杠转换为正斜杠
            var pathWithoutDrive = windowsPath.Substring(2).Replace('\\', '/');

            // 确保路径以 / 开头
            if (!pathWithoutDrive.StartsWith("/"))
            {
                // Handles a drive-relative form such as D:data, which becomes /mnt/d/data.
                pathWithoutDrive = "/" + pathWithoutDrive;
            }

            // 构造 WSL 路径
            return $"/mnt/{driveLetter}{pathWithoutDrive}";
        }

        // 不是 Windows 路径，直接替换反斜杠
        return windowsPath.Replace('\\', '/');
    }

    /// <summary>
    /// 获取容器创建错误的详细信息
    /// </summary>
    /// <param name="error">错误信息</param>
    /// <param name="exitCode">退出码</param>
    /// <param name="containerName">容器名称</param>
    /// <returns>详细的错误信息</returns>
    private string GetContainerCreationErrorMessage(string error, int exitCode, string containerName)
    {
        // With no error text, only the exit code is reported, and the customizers are not asked.
        if (string.IsNullOrEmpty(error))
        {
            return $"退出码: {exitCode}";
        }

        // Customizers are asked before any built-in pattern, so a non-empty result from one
        // overrides all the checks below.
        foreach (var customizer in _runCustomizers)
        {
            var custom = customizer.InterpretCreationError(containerName, error, exitCode);
            if (!string.IsNullOrEmpty(custom))
            {
                return custom;
            }
        }

        // The error text is compared in lowercase, but the containerName tests below are
        // case-sensitive.
        var errorLower = error.ToLowerInvariant();

        // PostgreSQL 特定错误
        if (containerName.Contains("postgresql"))
        {
            if (errorLower.Contains("unknown flag") && errorLower.Contains("lc-collate"))
            {
                return "PostgreSQL初始化参数错误，已修复配置";
            }
            if (errorLower.Contains("initdb") && errorLower.Contains("failed"))
            {
                return "PostgreSQL数据库初始化失败";
            }
            // Service-specific checks run before the generic ones, so for a matching container
            // name this message takes the place of the generic "permission denied" one.
            if (errorLower.Contains("permission denied") && errorLower.Contains("data"))
            {
                return "PostgreSQL数据目录权限不足";
            }
        }

        // Milvus 特定错误
        if (containerName.Contains("milvus"))
        {
            if (errorLower.Contains("etcd") && errorLower.Contains("failed"))
            {
                return "Milvus依赖的etcd服务启动失败";
            }
            if (errorLower.Contains("minio") && errorLower.Contains("failed"))
            {
                return "Milvus依赖的MinIO服务启动失败";
            }
        }

        // Ollama 特定错误
        if (containerName.Contains("ollama"))
        {
            if (errorLower.Contains("gpu") && errorLower.Contains("not found"))
            {
                return "GPU设备未找到，将使用CPU模式";
            }
            if (errorLower.Contains("model") && errorLower.Contains("not found"))
            {
                return "模型文件未找到，请检查模型路径";
            }
        }

        // 通用错误
        if (errorLower.Contains("container") && errorLower.Contains("already exists"))
        {
            // In CreateContainerAsync this message appears only when no container with exactly
            // this name was found afterwards.
            return "容器已存在，将尝试清理后重新创建";
        }
        if (errorLower.Contains("image") && errorLower.Contains("not found"))
        {
            return "镜像不存在，请检查镜像名称";
        }
        if (errorLower.Contains("network") && errorLower.Contains("not found"))
        {
            return "网络不存在，请检查网络配置";
        }
        if (errorLower.Contains("port") && errorLower.Contains("already in use"))
        {
            return "端口被占用，请检查端口冲突";
        }
        // The first generic pattern that matches in this order wins; for example, "port already in
        // use: permission denied" yields the port message.
        if (errorLower.Contains("permission denied"))
        {
            return "权限不足，请检查文件权限";
        }
        if (errorLower.Contains("no such file or directory"))
        {
            return "文件或目录不存在";
        }
        if (errorLower.Contains("out of memory"))
        {
            return "内存不足";
        }
        if (errorLower.Contains("disk space"))
        {
            return "磁盘空间不足";
        }

        // 退出码相关的错误
        if (exitCode == 125)
        {
            return "容器创建失败，可能是参数错误";
        }
        if (exitCode == 126)
        {
            return "容器启动失败，可能是镜像问题";
        }
        if (exitCode == 127)
        {
            return "命令未找到，请检查nerdctl安装";
        }

        // Any other case reports the bare exit code.
        return $"操作失败 (退出码: {exitCode})";
    }

    /// <summary>
    /// 转义环境变量值
    /// </summary>
    /// <param name="value">环境变量值</param>
    /// <returns>转义后的环境变量值</returns>
    private string EscapeEnvironmentValue(string value)
    {
        // An empty or null value becomes a pair of double quotes, so the -e argument still carries
        // a value.
        if (string.IsNullOrEmpty(value))
            return "\"\"";

        // 如果值包含空格、引号或其他特殊字符，需要用引号包围
        if (value.Contains(" ") || value.Contains("\"") || value.Contains("'") ||
            value.Contains("$") || value.Contains("`") || value.Contains("\\"))
        {
            // 转义引号
            var escapedValue = value.Replace("\"", "\\\"");
            // Only double quotes are backslash-escaped; $, backticks and backslashes only cause
            // the value to be quoted. For example, say "hi" becomes "say \"hi\"".
            return $"\"{escapedValue}\"";
        }

        // Values without any of these characters are used unquoted, for example a=b.
        return value;
    }

    /// <summary>
    /// 清理日志输出，只保留 ASCII 可打印字符
    /// </summary>
    /// <param name="output">原始日志输出</param>
    /// <returns>清理后的日志输出</returns>
    private string CleanLogOutput(string output)
    {
        // Returns empty for null or empty input; callers turn that into the empty-log placeholder.
        if (string.IsNullOrEmpty(output))
            return string.Empty;

        // 只保留 ASCII 可打印字符
        var cleaned = new System.Text.StringBuilder();
        // Characters outside 32–126 other than newline, carriage return and tab are dropped,
        // including ANSI escape bytes and all non-ASCII text.
        foreach (char c in output)
        {
            // 保留 ASCII 可打印字符（32-126）和换行符、回车符、制表符
            if ((c >= 32 && c <= 126) || c == '\n' || c == '\r' || c == '\t')
            {
                cleaned.Append(c);
            }
            else
            {
                // 将非 ASCII 字符替换为空格
                if (cleaned.Length > 0 && cleaned[cleaned.Length - 1] != ' ')
                {
                    cleaned.Append(' ');
                }
            }
        }

        // 清理多余的空白字符
        var result = System.Text.RegularExpressions.Regex.Replace(cleaned.ToString(), @"[ \t]+", " ");
        // Runs of spaces and tabs have just been collapsed to one space. This step then merges
        // blank lines, and because \s also matches '\r', CRLF blank lines are merged too.
        result = System.Text.RegularExpressions.Regex.Replace(result, @"\n\s*\n", "\n"); // 清理多余的空行
        // Trim strips outer whitespace, so output that was all whitespace becomes empty here.
        return result.Trim();
    }

   
}
