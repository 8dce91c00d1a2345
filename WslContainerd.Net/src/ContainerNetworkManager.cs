using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Net.Elevation;
using WslContainerd.Net.Internal;

namespace WslContainerd.Net;

/// <summary>
/// 容器网络管理：Windows portproxy（netsh）把宿主端口转发到 WSL 分发版地址，写入走 IPortProxyElevator。
/// </summary>
internal sealed class ContainerNetworkManager : IContainerNetworkManager
{
    /// <summary>
    /// The listen side binds every host interface, so a forwarded port can be reached from outside
    /// the host too.
    /// </summary>
    private const string DefaultListenAddress = "0.0.0.0";

    private readonly IWslContainerdLogger _logger;
    private readonly WSLCommandExecutor _wslCommandExecutor;
    private readonly IPortProxyElevator _elevator;
    private readonly WslContainerdOptions _options;

    public ContainerNetworkManager(
        IWslContainerdLogger logger,
        WSLCommandExecutor wslCommandExecutor,
        IPortProxyElevator elevator,
        WslContainerdOptions options)
    {
        _logger = logger;
        _wslCommandExecutor = wslCommandExecutor;
        _elevator = elevator;
        _options = options;
    }

    public async Task<bool> CheckPortMappingAsync(int port)
    {
        try
        {
            // A read failure reports the port as unmapped, so EnsurePortMappingAsync goes on to
            // create it.
            var current = await InProcessPortProxyElevator.ShowAsync(CancellationToken.None);
            // Only checks that the listen port has a rule, not where it points;
            // ArePortMappingsAlignedAsync checks the target.
            return current.ContainsKey(port);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取 portproxy 规则失败: {Error}", ex.Message);
            return false;
        }
    }

    public async Task<bool> CreatePortMappingAsync(int hostPort, int containerPort, string wslAddress = "localhost")
    {
        // The single mapping goes through the batch path. The non-blank default "localhost" skips
        // the WSL IP lookup.
        var result = await EnsurePortMappingsBatchAsync(
            new[] { new PortProxyMap(hostPort, containerPort) }, DefaultListenAddress, wslAddress);
        return result.IsSuccess;
    }

    public async Task<bool> RemovePortMappingAsync(int hostPort)
    {
        try
        {
            var result = await _elevator.DeleteAsync(DefaultListenAddress, hostPort);
            return result.IsSuccess;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("删除端口映射失败: {Port}, {Error}", hostPort, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 分发版的第一个 IPv4 地址（hostname -I）；取不到时返回空串。
    /// </summary>
    public async Task<string> GetWslIpAddressAsync()
    {
        var (success, output, _) = await _wslCommandExecutor.ExecuteWSLCommandAsync("hostname -I");
        if (!success || string.IsNullOrWhiteSpace(output))
        {
            return string.Empty;
        }

        // IPv6 entries contain no '.', so the first dotted entry is the first IPv4 address.
        return output.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(a => a.Contains('.')) ?? string.Empty;
    }

    public async Task<bool> EnsurePortMappingAsync(int hostPort, int containerPort)
    {
        // 延后到宿主连通性守卫统一（批量、单次提权）处理。
        if (_options.DeferPortProxyToHostGate)
        {
            _logger.LogInformation("端口映射 {HostPort}->{ContainerPort} 延后交由宿主处理", hostPort, containerPort);
            // Reports success even though no rule has been written yet.
            return true;
        }

        if (await CheckPortMappingAsync(hostPort))
        {
            return true;
        }

        var wslIp = await GetWslIpAddressAsync();
        // Falls back to "localhost" when the distribution address cannot be read.
        return await CreatePortMappingAsync(hostPort, containerPort, string.IsNullOrEmpty(wslIp) ? "localhost" : wslIp);
    }

    public async Task<PortProxyElevationResult> EnsurePortMappingsBatchAsync(
        IEnumerable<PortProxyMap> maps,
        string listenAddress = DefaultListenAddress,
        string? connectAddress = null,
        CancellationToken cancellationToken = default)
    {
        // Materialised once so the caller's sequence is enumerated only a single time.
        var list = maps.ToList();
        // The IP is resolved only when the caller gave no target. If it fails, code 3 is returned
        // and the elevator is never called.
        if (string.IsNullOrWhiteSpace(connectAddress))
        {
            connectAddress = await GetWslIpAddressAsync();
            if (string.IsNullOrEmpty(connectAddress))
            {
                return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.WslIpUnresolved, "WSL IP 无法解析", 3);
            }
        }

        try
        {
            return await _elevator.EnsureBatchAsync(listenAddress, connectAddress, list, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError("端口映射批量写入失败: {Error}", ex.Message);
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.Failed, ex.Message, 1);
        }
    }

    /// <summary>
    /// 每个监听端口都已指向当前 WSL 地址的对应端口时为 true（只读）。
    /// </summary>
    public async Task<bool> ArePortMappingsAlignedAsync(IEnumerable<PortProxyMap> maps, CancellationToken cancellationToken = default)
    {
        try
        {
            var wslIp = await GetWslIpAddressAsync();
            if (string.IsNullOrEmpty(wslIp))
            {
                return false;
            }

            var current = await InProcessPortProxyElevator.ShowAsync(cancellationToken);
            // Targets compare as "ip:port" ignoring case. An empty maps list yields true once the
            // IP resolves.
            return maps.All(m => current.TryGetValue(m.ListenPort, out var target)
                && string.Equals(target, $"{wslIp}:{m.ConnectPort}", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _logger.LogWarning("校验端口映射失败: {Error}", ex.Message);
            return false;
        }
    }
}
