/*
 * Routes each port-proxy add or delete to one of two elevators, and decides on every call rather
 * than at construction. When the process already runs as administrator, the in-process elevator is
 * used. Otherwise the external helper is used when one was supplied, and the in-process one is the
 * last resort. Both operations follow the same order.
 */
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net.Elevation;

/// <summary>
/// 组合 elevator：优先进程内（已是管理员时），否则外部 helper（UAC）。
/// </summary>
internal sealed class CompositePortProxyElevator : IPortProxyElevator
{
    private readonly IPortProxyElevator _inProcess;
    /// <summary>
    /// Null when no helper is configured; non-elevated calls then fall through to the in-process
    /// elevator.
    /// </summary>
    private readonly IPortProxyElevator? _external;
    private readonly IWslContainerdLogger _logger;

    public CompositePortProxyElevator(
        IPortProxyElevator inProcess,
        IPortProxyElevator? external,
        IWslContainerdLogger logger)
    {
        _inProcess = inProcess;
        _external = external;
        _logger = logger;
    }

    public Task<PortProxyElevationResult> EnsureBatchAsync(
        string listenAddress,
        string connectAddress,
        IReadOnlyList<PortProxyMap> maps,
        CancellationToken cancellationToken = default)
    {
        if (WindowsElevation.IsProcessElevated())
        {
            _logger.LogInformation("Applying portproxy in-process (already elevated)");
            return _inProcess.EnsureBatchAsync(listenAddress, connectAddress, maps, cancellationToken);
        }

        if (_external is not null)
        {
            return _external.EnsureBatchAsync(listenAddress, connectAddress, maps, cancellationToken);
        }

        _logger.LogWarning("No elevation helper configured; attempting in-process portproxy (likely to fail without admin)");
        return _inProcess.EnsureBatchAsync(listenAddress, connectAddress, maps, cancellationToken);
    }

    public Task<PortProxyElevationResult> DeleteAsync(string listenAddress, int listenPort, CancellationToken cancellationToken = default)
    {
        if (WindowsElevation.IsProcessElevated())
        {
            return _inProcess.DeleteAsync(listenAddress, listenPort, cancellationToken);
        }

        if (_external is not null)
        {
            return _external.DeleteAsync(listenAddress, listenPort, cancellationToken);
        }

        // Same fallback as in EnsureBatchAsync, but without the warning log.
        return _inProcess.DeleteAsync(listenAddress, listenPort, cancellationToken);
    }
}
