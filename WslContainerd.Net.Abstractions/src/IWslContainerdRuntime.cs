/*
 * Defines the host-facing contract for running containers inside a WSL distribution, plus the
 * result type for making sure WSL itself is enabled on Windows. EnsureWslHostAsync is documented
 * to run before the distribution starts. After that, container, image, port-forwarding and raw WSL
 * command operations go through the runtime. Port forwarding has two paths: single mappings keyed
 * by host port, and batched elevated mappings built from PortProxyMap pairs that share listen and
 * connect addresses.
 */
namespace WslContainerd.Net.Abstractions
{
    /// <summary>WSL 宿主确保状态。</summary>
    public enum WslHostEnsureStatus
    {
        Ready = 0,
        NeedsReboot = 1,
        Cancelled = 2,
        Failed = 3,
    }

    /// <summary>确保 WSL 功能已可用时的结果。</summary>
    public sealed record WslHostEnsureResult
    {
        public WslHostEnsureStatus Status { get; init; }

        /// <summary>
        /// IsReady is false for NeedsReboot, even though that status's default message says the
        /// components were enabled.
        /// </summary>
        public bool IsReady => Status == WslHostEnsureStatus.Ready;

        public string Message { get; init; } = "";

        public int ExitCode { get; init; }

        public static WslHostEnsureResult Ready(string? message = null) =>
            new() { Status = WslHostEnsureStatus.Ready, Message = message ?? "WSL 功能可用" };

        /// <summary>
        /// The exit code defaults to 3010, the Windows code for success that requires a restart.
        /// </summary>
        public static WslHostEnsureResult NeedsReboot(string? message = null, int exitCode = 3010) =>
            new()
            {
                Status = WslHostEnsureStatus.NeedsReboot,
                Message = message ?? "WSL 组件已启用，请重启计算机后再打开 Sydario",
                ExitCode = exitCode,
            };

        /// <summary>
        /// Cancelled always sets 1223, the Windows code for an operation cancelled by the user;
        /// callers cannot override it.
        /// </summary>
        public static WslHostEnsureResult Cancelled(string? message = null) =>
            new()
            {
                Status = WslHostEnsureStatus.Cancelled,
                Message = message ?? "已取消启用 WSL",
                ExitCode = 1223,
            };

        /// <summary>
        /// Unlike the other factories, Failed requires a message and has no built-in fallback text.
        /// </summary>
        public static WslHostEnsureResult Failed(string message, int exitCode = 1) =>
            new() { Status = WslHostEnsureStatus.Failed, Message = message, ExitCode = exitCode };
    }

    /// <summary>
    /// WslContainerd 运行时接口（宿主项目使用）。
    /// </summary>
    public interface IWslContainerdRuntime
    {
        string NerdctlPath { get; }

        string CtrPath { get; }

        /// <summary>为 true 时宿主端口映射延后交由提权助手处理。</summary>
        bool DefersHostPortProxy { get; }

        Task<bool> EnsureEnvironmentAsync(Action<string>? logCallback = null);

        /// <summary>
        /// 在启动 WSL 发行版前，确保宿主机已启用 WSL。
        /// confirmInstall：用于在安装前征求确认。
        /// </summary>
        Task<WslHostEnsureResult> EnsureWslHostAsync(
            Action<string>? logCallback = null,
            Func<string, bool>? confirmInstall = null);

        Task<bool> IsAvailableAsync(Action<string>? logCallback = null);

        Task<string> GetVersionAsync();

        Task<List<ContainerInfo>> ListContainersAsync();

        Task<List<ImageInfo>> ListImagesAsync();

        Task<bool> StartContainerAsync(string containerName, Action<string>? logCallback = null);

        Task<bool> StopContainerAsync(string containerName);

        Task<bool> RemoveContainerAsync(string containerName);

        /// <summary>
        /// The parameter order differs from RunContainerAsync. Here containerName comes before
        /// imageName and environment comes before ports, while RunContainerAsync reverses both.
        /// Positional calls must follow each signature.
        /// </summary>
        Task<bool> CreateContainerAsync(
            string containerName,
            string imageName,
            Dictionary<string, string>? environment = null,
            Dictionary<string, string>? ports = null,
            Dictionary<string, string>? volumes = null,
            Action<string>? logCallback = null);

        Task<bool> PullImageAsync(string imageName, Action<string>? logCallback = null);

        Task<bool> LoadImageAsync(string imagePath, string targetImageName, Action<string>? logCallback = null);

        Task<bool> RemoveImageAsync(string imageName);

        Task<bool> ImageExistsAsync(string imageName, Action<string>? logCallback = null);

        Task<bool> RunContainerAsync(
            string imageName,
            string containerName,
            Dictionary<string, string>? ports = null,
            Dictionary<string, string>? environment = null,
            Dictionary<string, string>? volumes = null,
            Action<string>? logCallback = null);

        Task<string> GetContainerLogsAsync(string containerName, int tail = 100);

        Task<ContainerInfo?> GetContainerInfoAsync(string containerName);

        Task<bool> IsContainerRunningAsync(string containerName, Action<string>? logCallback = null);

        Task<bool> ContainerExistsAsync(string containerName);

        Task<bool> CheckPortMappingAsync(int port);

        /// <summary>
        /// wslAddress defaults to the literal "localhost", not to the address returned by
        /// GetWslIpAddressAsync.
        /// </summary>
        Task<bool> CreatePortMappingAsync(int hostPort, int containerPort, string wslAddress = "localhost");

        /// <summary>
        /// Removal is keyed by host port alone; no container port or address is needed.
        /// </summary>
        Task<bool> RemovePortMappingAsync(int hostPort);

        Task<string> GetWslIpAddressAsync();

        /// <summary>
        /// 批量提权写入端口映射。
        /// </summary>
        Task<PortProxyElevationResult> EnsurePortMappingsBatchAsync(
            IEnumerable<PortProxyMap> maps,
            string listenAddress = "0.0.0.0",
            string? connectAddress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 检查给定的端口映射是否已齐备。
        /// </summary>
        Task<bool> ArePortMappingsAlignedAsync(
            IEnumerable<PortProxyMap> maps,
            CancellationToken cancellationToken = default);

        Task<List<ContainerInfo>> GetAllContainersAsync();

        Task<string> ExecuteWSLCommandAsync(string command);
    }
}
