/*
 * Defines the contract and result type for elevated port forwarding. A batch call applies many
 * port pairs that share one listen address and one connect address. A delete call removes one
 * listen address and port. Both report their outcome as a status-coded record.
 */
namespace WslContainerd.Net.Abstractions
{
    /// <summary>提权端口代理执行结果分类。</summary>
    public enum PortProxyElevationStatus
    {
        Success = 0,
        /// <summary>部分规则失败。</summary>
        PartialFailure = 1,
        /// <summary>用户取消提权。</summary>
        Cancelled = 2,
        /// <summary>辅助程序缺失。</summary>
        HelperMissing = 3,
        Failed = 4,
        /// <summary>参数无效。</summary>
        BadArguments = 5,
        /// <summary>无法解析 WSL 的 IP 地址。</summary>
        WslIpUnresolved = 6,
    }

    /// <summary>提权端口转发的执行结果。</summary>
    public sealed record PortProxyElevationResult
    {
        public PortProxyElevationStatus Status { get; init; }

        /// <summary>
        /// Only Success counts as success, so PartialFailure reads as not successful even when some
        /// rules were applied.
        /// </summary>
        public bool IsSuccess => Status == PortProxyElevationStatus.Success;

        public string? Message { get; init; }

        public string? ConnectAddress { get; init; }

        public int ExitCode { get; init; }

        /// <summary>
        /// Ok fixes the status at Success and ExitCode at 0, and it is the only factory that fills
        /// ConnectAddress; FromStatus leaves it null.
        /// </summary>
        public static PortProxyElevationResult Ok(string? connectAddress = null, string? message = null) =>
            new()
            {
                Status = PortProxyElevationStatus.Success,
                ConnectAddress = connectAddress,
                Message = message,
                ExitCode = 0,
            };

        /// <summary>
        /// exitCode defaults to 1, so a failure built without an explicit code still reads as
        /// nonzero. Passing Success here gives IsSuccess true with whatever exitCode is supplied.
        /// </summary>
        public static PortProxyElevationResult FromStatus(PortProxyElevationStatus status,
            string? message = null, int exitCode = 1) =>
            new()
            {
                Status = status,
                Message = message,
                ExitCode = exitCode,
            };
    }

    public interface IPortProxyElevator
    {
        Task<PortProxyElevationResult> EnsureBatchAsync(
            string listenAddress,
            string connectAddress,
            IReadOnlyList<PortProxyMap> maps,
            CancellationToken cancellationToken = default);

        Task<PortProxyElevationResult> DeleteAsync(
            string listenAddress,
            int listenPort,
            CancellationToken cancellationToken = default);
    }
}
