using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net.Internal;

/// <summary>
/// Container network management interface
/// </summary>
internal interface IContainerNetworkManager
{
    /// <summary>
    /// Check whether a port mapping exists
    /// </summary>
    /// <param name="port">Port number</param>
    /// <returns>Whether the port mapping exists</returns>
    Task<bool> CheckPortMappingAsync(int port);

    /// <summary>
    /// Create a port mapping
    /// </summary>
    /// <param name="hostPort">Host port</param>
    /// <param name="containerPort">Container port</param>
    /// <param name="wslAddress">WSL address</param>
    /// <returns>Whether the mapping was created</returns>
    Task<bool> CreatePortMappingAsync(int hostPort, int containerPort, string wslAddress = "localhost");

    /// <summary>
    /// Remove a port mapping
    /// </summary>
    /// <param name="hostPort">Host port</param>
    /// <returns>Whether the mapping was removed</returns>
    Task<bool> RemovePortMappingAsync(int hostPort);

    /// <summary>
    /// Get the WSL IP address
    /// </summary>
    /// <returns>WSL IP address</returns>
    Task<string> GetWslIpAddressAsync();

    /// <summary>
    /// Ensure a port mapping exists
    /// </summary>
    /// <param name="hostPort">Host port</param>
    /// <param name="containerPort">Container port</param>
    /// <returns>Whether the port mapping exists</returns>
    Task<bool> EnsurePortMappingAsync(int hostPort, int containerPort);

    /// <summary>
    /// 批量对齐 Windows portproxy（单次提权，无 UAC 探测）。
    /// </summary>
    Task<PortProxyElevationResult> EnsurePortMappingsBatchAsync(
        IEnumerable<PortProxyMap> maps,
        string listenAddress = "0.0.0.0",
        string? connectAddress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 校验冷启动期间的映射是否已对齐（无写操作）。
    /// </summary>
    Task<bool> ArePortMappingsAlignedAsync(IEnumerable<PortProxyMap> maps, CancellationToken cancellationToken = default);
}
