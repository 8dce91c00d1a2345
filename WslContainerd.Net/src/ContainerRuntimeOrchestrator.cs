using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Net.Internal;

namespace WslContainerd.Net;

/// <summary>
/// 容器运行时编排：分发版 → containerd → nerdctl 就绪检查，以及「拉取 → 创建 → 启动 → 端口映射 → 验证」的一次运行。
/// </summary>
internal sealed class ContainerRuntimeOrchestrator : IContainerRuntimeOrchestrator
{
    private readonly IWslContainerdLogger _logger;
    private readonly WSLCommandExecutor _wslCommandExecutor;
    private readonly WSLEnvironmentChecker _environmentChecker;
    private readonly ContainerdServiceManager _containerdServiceManager;
    private readonly INerdctlExecutor _nerdctlExecutor;
    private readonly CtrExecutor _ctrExecutor;
    private readonly IContainerLifecycleManager _lifecycleManager;
    private readonly IContainerImageManager _imageManager;
    private readonly IContainerNetworkManager _networkManager;

    public ContainerRuntimeOrchestrator(
        IWslContainerdLogger logger,
        WSLCommandExecutor wslCommandExecutor,
        WSLEnvironmentChecker environmentChecker,
        ContainerdServiceManager containerdServiceManager,
        INerdctlExecutor nerdctlExecutor,
        CtrExecutor ctrExecutor,
        IContainerLifecycleManager lifecycleManager,
        IContainerImageManager imageManager,
        IContainerNetworkManager networkManager)
    {
        _logger = logger;
        _wslCommandExecutor = wslCommandExecutor;
        _environmentChecker = environmentChecker;
        _containerdServiceManager = containerdServiceManager;
        _nerdctlExecutor = nerdctlExecutor;
        _ctrExecutor = ctrExecutor;
        _lifecycleManager = lifecycleManager;
        _imageManager = imageManager;
        _networkManager = networkManager;
    }

    /// <summary>
    /// Order matters: distribution, then the containerd service, then nerdctl. The first failure
    /// stops the chain.
    /// </summary>
    public async Task<bool> EnsureEnvironmentAsync(Action<string>? logCallback = null)
    {
        try
        {
            if (!await _environmentChecker.EnsureDistributionAsync(logCallback))
            {
                return false;
            }

            if (!await _containerdServiceManager.StartContainerdServiceAsync(logCallback))
            {
                return false;
            }

            if (!await _nerdctlExecutor.IsAvailableAsync())
            {
                logCallback?.Invoke("❌ nerdctl 不可用");
                return false;
            }

            logCallback?.Invoke("✅ 容器运行环境就绪");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "确保容器运行环境时发生异常");
            logCallback?.Invoke($"❌ 容器运行环境异常: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> IsAvailableAsync(Action<string>? logCallback = null)
    {
        // nerdctl is not probed when containerd is unhealthy.
        return await _containerdServiceManager.IsHealthyAsync(logCallback)
            && await _nerdctlExecutor.IsAvailableAsync();
    }

    /// <summary>
    /// containerd 版本取自 ctr version 的第一行 Version（客户端与 containerd 同版本发布）。
    /// </summary>
    public async Task<string> GetVersionAsync()
    {
        var result = await _ctrExecutor.ExecuteAsync("version");
        if (!result.Success)
        {
            return "Unknown";
        }

        // Splitting on '\n' and trimming drops any trailing '\r'. Only the first "Version:" line
        // is used.
        var line = result.Output.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("Version:", StringComparison.Ordinal));
        return line == null ? "Unknown" : line["Version:".Length..].Trim();
    }

    public async Task<bool> RunContainerAsync(string imageName, string containerName,
        Dictionary<string, string>? ports = null,
        Dictionary<string, string>? environment = null,
        Dictionary<string, string>? volumes = null,
        Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke($"🚀 运行容器 {containerName}（镜像 {imageName}）");

            // Pulls only when the image is not already present locally.
            if (!await _imageManager.ImageExistsAsync(imageName, logCallback)
                && !await _imageManager.PullImageAsync(imageName, logCallback))
            {
                logCallback?.Invoke($"❌ 镜像不可用: {imageName}");
                return false;
            }

            // 同名容器已存在时 CreateContainerAsync 视为成功，下面按需启动它。
            if (!await _lifecycleManager.CreateContainerAsync(containerName, imageName, environment, ports, volumes, logCallback))
            {
                return false;
            }

            // Starts the container only when it is not running, so a rerun against a live
            // container still succeeds.
            if (!await _lifecycleManager.IsContainerRunningAsync(containerName, logCallback)
                && !await _lifecycleManager.StartContainerAsync(containerName, logCallback))
            {
                return false;
            }

            // Keys are host ports and values container ports; both must parse as int. "8080" ->
            // "80" is mapped, while "8080/tcp" is skipped silently. A failed mapping only warns.
            foreach (var port in ports ?? new Dictionary<string, string>())
            {
                if (int.TryParse(port.Key, out var hostPort) && int.TryParse(port.Value, out var containerPort)
                    && !await _networkManager.EnsurePortMappingAsync(hostPort, containerPort))
                {
                    logCallback?.Invoke($"⚠️ 端口映射失败: {hostPort} -> {containerPort}");
                }
            }

            // The result depends only on this final running check, not on the port mappings.
            var running = await _lifecycleManager.IsContainerRunningAsync(containerName, logCallback);
            logCallback?.Invoke(running ? $"✅ 容器 {containerName} 运行中" : $"❌ 容器 {containerName} 未在运行");
            return running;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "运行容器时发生异常: {ContainerName}", containerName);
            logCallback?.Invoke($"❌ 运行容器异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 在分发版内以 root 执行 shell 命令，返回标准输出（失败时通常为空）。
    /// </summary>
    public async Task<string> ExecuteWSLCommandAsync(string command)
    {
        // The success flag and stderr are discarded, so a failed command and an empty output look
        // the same.
        var (_, output, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync(command);
        return output;
    }
}
