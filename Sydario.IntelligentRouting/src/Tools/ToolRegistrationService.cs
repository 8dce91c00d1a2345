/*
 * Builds the set of tools that routing can call. Each built-in tool is taken from the service
 * provider or constructed from its dependencies, initialized, added to the shared tool registry
 * and then recorded in a local dictionary keyed by name. RegisterDefaultToolsAsync fixes the order
 * of work: the built-in tools, then a reflection scan of loaded Sydario.* assemblies, then a
 * delayed retry for memory tools, and last the routing data bootstrap. Each registration step
 * catches and logs its own failures, so a dependency that cannot be resolved drops only that tool.
 * Unregistering, statistics and cleanup all work from the local dictionary, not from the shared
 * registry.
 */
using Sydario.IntelligentRouting.Tools;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.IntelligentRouting.Profile;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;
using Sydario.ModelManagement.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具注册服务
/// </summary>
public class ToolRegistrationService : IToolRegistrationService
{
    private readonly IToolRegistry _toolRegistry;
    private readonly IWslContainerdLogger _logger;
    private readonly IOllamaInferenceManager? _ollamaService;
    private readonly IModelManagementService? _modelService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Name-keyed record of what this service has registered. Duplicate checks, counts, statistics,
    /// unregistering and cleanup all read it, and a later registration under the same name replaces
    /// the entry.
    /// </summary>
    private readonly Dictionary<string, ITool> _registeredTools = new();

    public ToolRegistrationService(
        IToolRegistry toolRegistry,
        IWslContainerdLogger logger,
        IOllamaInferenceManager? ollamaService = null,
        IModelManagementService? modelService = null,
        IServiceProvider? serviceProvider = null)
    {
        _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _ollamaService = ollamaService;
        _modelService = modelService;
        // The parameter defaults to null, but a null service provider throws here, because most
        // registration steps and the bootstrap resolve through it.
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    /// <summary>
    /// 初始化所有工具
    /// </summary>
    public async Task<bool> InitializeAllToolsAsync(CancellationToken cancellationToken = default)
    {
        // Returns the result of RegisterDefaultToolsAsync unchanged.
        return await RegisterDefaultToolsAsync(cancellationToken);
    }

    /// <summary>
    /// 注册默认工具
    /// </summary>
    public async Task<bool> RegisterDefaultToolsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Built-in tools are registered first, so the scan that follows skips any of them it
            // finds again by name. The memory retry comes after the scan and waits only if one of
            // its expected names is still absent.
            _logger.LogInformation("开始注册默认工具");

            // 注册Ollama推理工具
            await RegisterOllamaInferenceToolAsync(cancellationToken);

            // 注册系统时间工具
            await RegisterSystemDateTimeToolAsync(cancellationToken);

            // 注册日期解析工具
            await RegisterDateResolveToolAsync(cancellationToken);

            // 注册对话回忆工具
            await RegisterConversationRecallToolAsync(cancellationToken);

            // 注册身份改名工具
            await RegisterIdentityRenameToolAsync(cancellationToken);

            // 注册 Shell 命令工具（矩阵宿主执行真实指令）
            await RegisterShellCommandToolAsync(cancellationToken);

            // 注册模型管理工具
            await RegisterModelManagementToolAsync(cancellationToken);

            // 发现并注册 Sydario.* 程序集内的外部工具（无需显式引用）
            await DiscoverAndRegisterExternalToolsAsync(cancellationToken);

            // 重试注册记忆系统工具（等待所有服务完全初始化）
            await RetryMemoryToolsRegistrationAsync(cancellationToken);

            // The count is of distinct names in the dictionary, so tools that were skipped or
            // failed to initialize are not included.
            _logger.LogInformation("默认工具注册完成，共注册 {0} 个工具", _registeredTools.Count);

            // 首次启动自检：意图资产与路由集合的库表确保
            await Bootstrap.IntelligentRoutingBootstrap.EnsureRoutingDataAsync(_serviceProvider, cancellationToken);

            // True is returned only after the bootstrap finishes. If the bootstrap throws, the
            // catch returns false even though the tools remain registered.
            return true;
        }
        catch (Exception ex)
        {
            // The earlier steps swallow their own exceptions, so reaching this catch mostly means
            // the bootstrap failed.
            _logger.LogError(ex, "注册默认工具失败");
            return false;
        }
    }

    /// <summary>
    /// 扫描已加载的 Sydario.* 程序集，自动注册所有实现 ITool 的类型（通过 DI 实例化）
    /// 目的：让记忆系统等其他程序集的工具无需显式引用,在调用链路上被调用
    /// </summary>
    private async Task DiscoverAndRegisterExternalToolsAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("开始发现并注册 Sydario.* 程序集内的外部工具");

            // Only assemblies already loaded into the AppDomain are seen. A Sydario.* assembly
            // that has not loaded yet is missed here and is picked up only if the memory retry
            // covers it.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => (a.GetName().Name ?? string.Empty).StartsWith("Sydario.", StringComparison.Ordinal))
                .ToArray();

            _logger.LogDebug("扫描 Sydario 程序集数量: {0}", assemblies.Length);

            foreach (var asm in assemblies)
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch
                {
                    // GetTypes throws when some types in an assembly cannot be loaded. The whole
                    // assembly is then skipped, and nothing is logged.
                    continue;
                }

                _logger.LogDebug("扫描程序集: {0}, 类型数量: {1}", asm.GetName().Name ?? string.Empty, types.Length);

                foreach (var type in types)
                {
                    // Only concrete types that implement ITool qualify.
                    if (type.IsAbstract || type.IsInterface)
                        continue;
                    if (!typeof(ITool).IsAssignableFrom(type))
                        continue;

                    _logger.LogDebug("发现工具类型: {0}", type.FullName ?? type.Name);

                    // 记忆系统的工具（Sydario.Memory.Tools）同样通过 DI 解析；
                    // 注册时可能尚未就绪，稍后通过重试注册补偿
                    var instance = _serviceProvider.GetService(type) as ITool;
                    // GetService returns null for types the container does not know, so only tools
                    // registered in DI are picked up. Memory tools differ from other tools only in
                    // the log message; both are skipped.
                    if (instance == null)
                    {
                        if (type.FullName?.Contains("Sydario.Memory.Tools") == true)
                        {
                            _logger.LogDebug("记忆系统工具暂未就绪，稍后重试: {0}", type.FullName ?? type.Name);
                        }
                        else
                        {
                            _logger.LogDebug("无法从 DI 解析工具，跳过: {0}", type.FullName ?? type.Name);
                        }
                        continue;
                    }

                    // A name that is already recorded, such as a built-in tool found again, is not
                    // registered a second time.
                    if (_registeredTools.ContainsKey(instance.Name))
                    {
                        _logger.LogDebug("工具已存在，跳过: {0}", instance.Name);
                        continue;
                    }

                    _logger.LogInformation("注册外部工具: {0} ({1})", instance.Name ?? string.Empty, type.FullName ?? type.Name);
                    // RegisterToolAsync initializes the instance itself and records it only on
                    // success. Its false result is ignored here.
                    await RegisterToolAsync(instance, cancellationToken);
                }
            }

            _logger.LogInformation("外部工具发现和注册完成，共注册 {0} 个工具", _registeredTools.Count);
        }
        catch (Exception ex)
        {
            // An exception from GetService or a tool constructor ends the whole scan. Tools
            // registered before it stay registered.
            _logger.LogError(ex, "发现并注册外部工具失败");
        }
    }

    private async Task RegisterOllamaInferenceToolAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("注册Ollama推理工具");
            
            // 尝试从服务提供程序获取OllamaInferenceTool
            var ollamaTool = _serviceProvider.GetService<OllamaInferenceTool>();
            // There is no fallback construction here: this tool exists only if the container
            // provides it.
            if (ollamaTool == null)
            {
                _logger.LogWarning("OllamaInferenceTool不可用，跳过Ollama推理工具注册");
                return;
            }
            
            // 初始化工具
            if (!await ollamaTool.InitializeAsync(cancellationToken))
            {
                // A false result from InitializeAsync skips the tool quietly, and the remaining
                // steps still run.
                _logger.LogWarning("Ollama推理工具初始化失败，跳过注册");
                return;
            }
            
            // 注册到工具注册表
            await _toolRegistry.RegisterToolAsync(ollamaTool, cancellationToken);
            // The tool is recorded only after the registry accepts it. If the registry throws, the
            // tool stays out of the dictionary and the catch logs the failure.
            _registeredTools[ollamaTool.Name] = ollamaTool;
            
            _logger.LogInformation("Ollama推理工具注册成功: {0}", ollamaTool.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册Ollama推理工具失败");
        }
    }

    private async Task RegisterSystemDateTimeToolAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("注册系统时间工具 system_datetime");

            var tool = _serviceProvider.GetService<SystemDateTimeTool>();
            if (tool == null)
            {
                // Falls back to the container's ISystemClock, or to a new SystemClockService, so
                // this tool is created even when the container has neither it nor a clock.
                var clock = _serviceProvider.GetService<ISystemClock>() ?? new SystemClockService();
                tool = new SystemDateTimeTool(clock, _logger);
            }

            if (!await tool.InitializeAsync(cancellationToken))
            {
                _logger.LogWarning("system_datetime 初始化失败，跳过注册");
                return;
            }

            await _toolRegistry.RegisterToolAsync(tool, cancellationToken);
            _registeredTools[tool.Name] = tool;
            _logger.LogInformation("系统时间工具注册成功: {0}", tool.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册 system_datetime 失败");
        }
    }

    private async Task RegisterDateResolveToolAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("注册日期解析工具 date_resolve");

            var tool = _serviceProvider.GetService<DateResolveTool>();
            if (tool == null)
            {
                // Uses the same clock fallback as system_datetime, so date_resolve does not depend
                // on the container either.
                var clock = _serviceProvider.GetService<ISystemClock>() ?? new SystemClockService();
                tool = new DateResolveTool(clock, _logger);
            }

            if (!await tool.InitializeAsync(cancellationToken))
            {
                _logger.LogWarning("date_resolve 初始化失败，跳过注册");
                return;
            }

            await _toolRegistry.RegisterToolAsync(tool, cancellationToken);
            _registeredTools[tool.Name] = tool;
            _logger.LogInformation("日期解析工具注册成功: {0}", tool.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册 date_resolve 失败");
        }
    }

    private async Task RegisterConversationRecallToolAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("注册对话回忆工具 conversation_recall");

            var tool = _serviceProvider.GetService<ConversationRecallTool>();
            if (tool == null)
            {
                // The fallback needs the PostgreSQL service. Without it, the tool is not created
                // at all.
                var pg = _serviceProvider.GetService<Sydario.PostgreSQL.IPostgreSQLService>();
                if (pg is null)
                {
                    _logger.LogWarning("PostgreSQL 不可用，跳过 conversation_recall 注册");
                    return;
                }
                tool = new ConversationRecallTool(pg, _logger);
            }

            if (!await tool.InitializeAsync(cancellationToken))
            {
                _logger.LogWarning("conversation_recall 初始化失败，跳过注册");
                return;
            }

            await _toolRegistry.RegisterToolAsync(tool, cancellationToken);
            _registeredTools[tool.Name] = tool;
            _logger.LogInformation("对话回忆工具注册成功: {0}", tool.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册 conversation_recall 失败");
        }
    }

    private async Task RegisterIdentityRenameToolAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("注册身份改名工具 identity_rename");

            var tool = _serviceProvider.GetService<IdentityRenameTool>();
            if (tool == null)
            {
                // The fallback needs the agent identity service, and without it the tool is
                // skipped.
                var identity = _serviceProvider.GetService<Sydario.IntelligentRouting.Profile.IAgentIdentityService>();
                if (identity == null)
                {
                    _logger.LogWarning("IAgentIdentityService 不可用，跳过 identity_rename 注册");
                    return;
                }
                tool = new IdentityRenameTool(identity, _logger);
            }

            if (!await tool.InitializeAsync(cancellationToken))
            {
                _logger.LogWarning("identity_rename 初始化失败，跳过注册");
                return;
            }

            await _toolRegistry.RegisterToolAsync(tool, cancellationToken);
            _registeredTools[tool.Name] = tool;
            _logger.LogInformation("身份改名工具注册成功: {0}", tool.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册 identity_rename 失败");
        }
    }

    private async Task RegisterShellCommandToolAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("注册 Shell 命令工具 shell_command");

            // Like the Ollama tool, shell_command comes only from the container, with no
            // constructed fallback.
            var tool = _serviceProvider.GetService<Sydario.IntelligentRouting.Shell.ShellCommandTool>();
            if (tool == null)
            {
                _logger.LogWarning("ShellCommandTool 不可用，跳过 shell_command 注册");
                return;
            }

            if (!await tool.InitializeAsync(cancellationToken))
            {
                _logger.LogWarning("shell_command 初始化失败，跳过注册");
                return;
            }

            await _toolRegistry.RegisterToolAsync(tool, cancellationToken);
            _registeredTools[tool.Name] = tool;
            _logger.LogInformation("Shell 命令工具注册成功: {0}", tool.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册 shell_command 失败");
        }
    }

    private async Task RegisterModelManagementToolAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The tool is built from the model service passed to the constructor rather than
            // resolved from the container, so its presence depends on how this service was
            // constructed.
            if (_modelService == null)
            {
                _logger.LogWarning("模型管理服务不可用，跳过模型管理工具注册");
                return;
            }

            // Each call creates a new instance.
            var modelTool = new ModelManagementTool(_modelService, _logger);
            if (!await modelTool.InitializeAsync(cancellationToken))
            {
                _logger.LogWarning("模型管理工具初始化失败，跳过注册");
                return;
            }

            await _toolRegistry.RegisterToolAsync(modelTool, cancellationToken);
            _registeredTools[modelTool.Name] = modelTool;
            
            _logger.LogInformation("模型管理工具注册成功: {0}", modelTool.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注册模型管理工具失败");
        }
    }

    /// <summary>
    /// 重试注册记忆系统工具（延迟注册）
    /// 解决记忆系统服务在意图路由之后才初始化的问题
    /// </summary>
    private async Task RetryMemoryToolsRegistrationAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始重试注册记忆系统工具");

            // 检查是否仍有记忆系统工具未注册
            var memoryToolNames = new[] { "memory_retrieval", "memory_storage", "memory_context_builder", "memory_stats", "memory_compression" };
            // Returns without any delay only when all five expected names are already recorded. If
            // even one is absent, the one-second wait and the rescan follow.
            var hasMissingMemoryTools = memoryToolNames.Any(name => !_registeredTools.ContainsKey(name));

            if (!hasMissingMemoryTools)
            {
                _logger.LogDebug("记忆系统工具已全部注册，跳过重试");
                return;
            }

            // 等待一小段时间，确保所有服务都已初始化
            await Task.Delay(1000, cancellationToken);

            // 查找记忆系统程序集
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name?.StartsWith("Sydario.", StringComparison.Ordinal) == true);

            // Candidates are concrete ITool types whose full name contains Sydario.Memory.Tools,
            // inside loaded Sydario.* assemblies.
            var memoryTools = new List<Type>();
            foreach (var asm in assemblies)
            {
                // Contains, not StartsWith, so any Sydario.* assembly whose name includes
                // "Sydario.Memory" is scanned.
                if (asm.GetName().Name?.Contains("Sydario.Memory") == true)
                {
                    // GetTypes is not guarded per assembly here, so a type-load failure goes to
                    // the outer catch and ends the retry.
                    foreach (var type in asm.GetTypes())
                    {
                        if (type.IsAbstract || type.IsInterface)
                            continue;
                        if (!typeof(ITool).IsAssignableFrom(type))
                            continue;
                        if (type.FullName?.Contains("Sydario.Memory.Tools") == true)
                        {
                            memoryTools.Add(type);
                        }
                    }
                }
            }

            // The count includes tool types whose names are already registered.
            _logger.LogInformation("发现记忆系统工具: {0} 个", memoryTools.Count);

            // Each type is tried on its own: a failure for one is logged as a warning and the loop
            // moves on.
            foreach (var type in memoryTools)
            {
                try
                {
                    _logger.LogInformation("重试解析记忆系统工具: {0}", type.FullName ?? type.Name);
                    // The type is resolved again even if its tool is already recorded, because the
                    // name is only known once an instance exists.
                    var tool = _serviceProvider.GetService(type) as ITool;
                    if (tool != null)
                    {
                        if (!_registeredTools.ContainsKey(tool.Name))
                        {
                            _logger.LogInformation("成功解析记忆系统工具: {0}", tool.Name ?? string.Empty);
                            await RegisterToolAsync(tool, cancellationToken);
                        }
                        else
                        {
                            _logger.LogInformation("记忆系统工具已存在: {0}", tool.Name ?? string.Empty);
                        }
                    }
                    else
                    {
                        _logger.LogInformation("记忆系统工具解析仍然失败: {0}", type.FullName ?? type.Name);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("重试注册记忆系统工具失败: {0}, 错误: {1}", type.FullName ?? type.Name, ex.Message ?? string.Empty);
                }
            }
        }
        catch (Exception ex)
        {
            // Cancellation during the delay arrives here as an OperationCanceledException and is
            // only logged, so RegisterDefaultToolsAsync goes on to the bootstrap.
            _logger.LogError(ex, "重试注册记忆系统工具失败");
        }
    }

    /// <summary>
    /// 注册工具
    /// </summary>
    public async Task<bool> RegisterToolAsync(ITool tool, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null tool returns false without touching the registry.
            if (tool == null)
            {
                _logger.LogWarning("尝试注册空工具");
                return false;
            }

            _logger.LogInformation("注册工具: {0}", tool.Name ?? string.Empty);

            // 初始化工具
            var initialized = await tool.InitializeAsync(cancellationToken);
            // Initialization runs on every call, so registering an instance again initializes it
            // again.
            if (!initialized)
            {
                _logger.LogWarning("工具初始化失败: {0}", tool.Name ?? string.Empty);
                return false;
            }

            // 注册到工具注册表
            await _toolRegistry.RegisterToolAsync(tool, cancellationToken);
            // A null Name is stored under the empty string. An existing entry with the same name
            // is replaced by this instance.
            _registeredTools[tool.Name ?? string.Empty] = tool;

            _logger.LogInformation("工具注册成功: {0}", tool.Name ?? string.Empty);
            return true;
        }
        catch (Exception ex)
        {
            // The null-conditional keeps the log call itself from throwing when tool is null.
            _logger.LogError(ex, "注册工具失败: {0}", tool?.Name ?? string.Empty);
            return false;
        }
    }

    /// <summary>
    /// 注销工具
    /// </summary>
    public async Task<bool> UnregisterToolAsync(string toolName, CancellationToken cancellationToken = default)
    {
        try
        {
            // Null, empty and whitespace-only names are rejected before any lookup.
            if (string.IsNullOrWhiteSpace(toolName))
            {
                _logger.LogWarning("尝试注销空工具名称");
                return false;
            }

            _logger.LogInformation("注销工具: {0}", toolName ?? string.Empty);

            // Only names this service recorded can be unregistered, so a tool put into the shared
            // registry elsewhere returns false. The order is cleanup, then the registry, then the
            // local entry. If cleanup or the registry call throws, the name stays recorded and a
            // later attempt calls CleanupAsync again.
            if (_registeredTools.TryGetValue(toolName ?? string.Empty, out var tool))
            {
                // 清理工具资源
                await tool.CleanupAsync(cancellationToken);

                // 从工具注册表注销
                await _toolRegistry.UnregisterToolAsync(toolName ?? string.Empty, cancellationToken);

                // 从本地缓存移除
                _registeredTools.Remove(toolName ?? string.Empty);

                _logger.LogInformation("工具注销成功: {0}", toolName ?? string.Empty);
                return true;
            }

            _logger.LogWarning("工具未找到: {0}", toolName ?? string.Empty);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "注销工具失败: {0}", toolName ?? string.Empty);
            return false;
        }
    }

    /// <summary>
    /// 获取所有已注册的工具
    /// </summary>
    public IEnumerable<ITool> GetRegisteredTools()
    {
        // ToList returns a copy, so callers can iterate it while tools are added or removed.
        return _registeredTools.Values.ToList();
    }

    /// <summary>
    /// 获取工具统计
    /// </summary>
    public ToolRegistrationStatistics GetStatistics()
    {
        // IsAvailable is read separately for each count. ToolsByIntent lists a tool under every
        // intent it supports: a tool supporting intents X and Y appears in both lists, and an
        // intent repeated by one tool lists that tool twice.
        return new ToolRegistrationStatistics
        {
            TotalTools = _registeredTools.Count,
            AvailableTools = _registeredTools.Values.Count(t => t.IsAvailable),
            UnavailableTools = _registeredTools.Values.Count(t => !t.IsAvailable),
            ToolCategories = _registeredTools.Values
                .GroupBy(t => t.Category)
                .ToDictionary(g => g.Key.ToString(), g => g.Count()),
            ToolsByIntent = _registeredTools.Values
                .SelectMany(t => t.SupportedIntents.Select(intent => new { Tool = t.Name, Intent = intent }))
                .GroupBy(x => x.Intent.ToString())
                .ToDictionary(g => g.Key, g => g.Select(x => x.Tool).ToList())
        };
    }

    /// <summary>
    /// 清理所有工具
    /// </summary>
    public async Task CleanupAllToolsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始清理所有工具，共 {0} 个", _registeredTools.Count);

            // WhenAll enumerates the lazy Select, which starts every CleanupAsync before any of
            // them is awaited, so the tools clean up concurrently.
            var cleanupTasks = _registeredTools.Values.Select(tool =>
                tool.CleanupAsync(cancellationToken));

            // If a cleanup fails, the exception reaches the catch before Clear, and every tool
            // stays in the dictionary.
            await Task.WhenAll(cleanupTasks);

            // Only the local entries are dropped; nothing is unregistered from the shared
            // registry.
            _registeredTools.Clear();

            _logger.LogInformation("所有工具清理完成");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清理所有工具失败");
        }
    }
}
