/*
 * Implements IWslContainerdRuntime as a facade that forwards each call to one of the injected
 * lifecycle, image, network or orchestrator services. Environment checks, availability, version,
 * running a container and raw WSL commands go to the orchestrator; container queries and changes
 * go to the lifecycle manager; images go to the image manager; port mappings and the WSL address
 * go to the network manager. Path and port-proxy properties are read from the options on each
 * access. EnsureWslHostAsync instead calls the static WslHostBootstrap with the configured
 * elevation helper path. The class keeps no state beyond these references.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WslContainerd.Net.Abstractions;
using WslContainerd.Net.Internal;

namespace WslContainerd.Net
{
    internal sealed class WslContainerdRuntime : IWslContainerdRuntime
    {
        private readonly WslContainerdOptions _options;
        private readonly IContainerLifecycleManager _lifecycleManager;
        private readonly IContainerImageManager _imageManager;
        private readonly IContainerNetworkManager _networkManager;
        private readonly IContainerRuntimeOrchestrator _orchestrator;

        public WslContainerdRuntime(
            WslContainerdOptions options,
            IContainerLifecycleManager lifecycleManager,
            IContainerImageManager imageManager,
            IContainerNetworkManager networkManager,
            IContainerRuntimeOrchestrator orchestrator)
        {
            // Options are required because the properties below read from them on every access.
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _lifecycleManager = lifecycleManager;
            _imageManager = imageManager;
            _networkManager = networkManager;
            _orchestrator = orchestrator;
        }

        public string NerdctlPath => _options.NerdctlPath;

        public string CtrPath => _options.CtrPath;

        /// <summary>
        /// Exposes the DeferPortProxyToHostGate option under the interface's property name.
        /// </summary>
        public bool DefersHostPortProxy => _options.DeferPortProxyToHostGate;

        public Task<bool> EnsureEnvironmentAsync(Action<string>? logCallback = null)
            => _orchestrator.EnsureEnvironmentAsync(logCallback);

        /// <summary>
        /// Goes to a static helper instead of an injected service; ElevationHelperPath is passed as
        /// is, even when blank.
        /// </summary>
        public Task<WslHostEnsureResult> EnsureWslHostAsync(Action<string>? logCallback = null, Func<string, bool>? confirmInstall = null)
            => WslHostBootstrap.EnsureAsync(logCallback, confirmInstall, _options.ElevationHelperPath);

        public Task<bool> IsAvailableAsync(Action<string>? logCallback = null)
            => _orchestrator.IsAvailableAsync(logCallback);

        public Task<string> GetVersionAsync()
            => _orchestrator.GetVersionAsync();

        public Task<List<ContainerInfo>> ListContainersAsync()
            => _lifecycleManager.ListContainersAsync();

        public Task<List<ImageInfo>> ListImagesAsync()
            => _imageManager.ListImagesAsync();

        public Task<bool> StartContainerAsync(string containerName, Action<string>? logCallback = null)
            => _lifecycleManager.StartContainerAsync(containerName, logCallback);

        public Task<bool> StopContainerAsync(string containerName)
            => _lifecycleManager.StopContainerAsync(containerName);

        /// <summary>
        /// Parameters go to the lifecycle manager in the same order: containerName, imageName, then
        /// environment, ports, volumes. RunContainerAsync below takes imageName first and ports
        /// before environment, so positional callers must match each method.
        /// </summary>
        public Task<bool> CreateContainerAsync(
            string containerName,
            string imageName,
            Dictionary<string, string>? environment = null,
            Dictionary<string, string>? ports = null,
            Dictionary<string, string>? volumes = null,
            Action<string>? logCallback = null)
            => _lifecycleManager.CreateContainerAsync(containerName, imageName, environment, ports, volumes, logCallback);

        public Task<bool> RemoveContainerAsync(string containerName)
            => _lifecycleManager.RemoveContainerAsync(containerName);

        public Task<bool> PullImageAsync(string imageName, Action<string>? logCallback = null)
            => _imageManager.PullImageAsync(imageName, logCallback);

        public Task<bool> LoadImageAsync(string imagePath, string targetImageName, Action<string>? logCallback = null)
            => _imageManager.LoadImageAsync(imagePath, targetImageName, logCallback);

        public Task<bool> RemoveImageAsync(string imageName)
            => _imageManager.RemoveImageAsync(imageName);

        public Task<bool> ImageExistsAsync(string imageName, Action<string>? logCallback = null)
            => _imageManager.ImageExistsAsync(imageName, logCallback);

        public Task<bool> RunContainerAsync(
            string imageName,
            string containerName,
            Dictionary<string, string>? ports = null,
            Dictionary<string, string>? environment = null,
            Dictionary<string, string>? volumes = null,
            Action<string>? logCallback = null)
            => _orchestrator.RunContainerAsync(imageName, containerName, ports, environment, volumes, logCallback);

        /// <summary>
        /// tail defaults to 100 lines and is forwarded unchanged.
        /// </summary>
        public Task<string> GetContainerLogsAsync(string containerName, int tail = 100)
            => _lifecycleManager.GetContainerLogsAsync(containerName, tail);

        public Task<bool> ContainerExistsAsync(string containerName)
            => _lifecycleManager.ContainerExistsAsync(containerName);

        public Task<bool> IsContainerRunningAsync(string containerName, Action<string>? logCallback = null)
            => _lifecycleManager.IsContainerRunningAsync(containerName, logCallback);

        public Task<ContainerInfo?> GetContainerInfoAsync(string containerName)
            => _lifecycleManager.GetContainerInfoAsync(containerName);

        public Task<bool> CheckPortMappingAsync(int port)
            => _networkManager.CheckPortMappingAsync(port);

        /// <summary>
        /// wslAddress defaults to "localhost" when the caller gives none.
        /// </summary>
        public Task<bool> CreatePortMappingAsync(int hostPort, int containerPort, string wslAddress = "localhost")
            => _networkManager.CreatePortMappingAsync(hostPort, containerPort, wslAddress);

        public Task<bool> RemovePortMappingAsync(int hostPort)
            => _networkManager.RemovePortMappingAsync(hostPort);

        public Task<string> GetWslIpAddressAsync()
            => _networkManager.GetWslIpAddressAsync();

        public Task<PortProxyElevationResult> EnsurePortMappingsBatchAsync(
            IEnumerable<PortProxyMap> maps,
            string listenAddress = "0.0.0.0",
            string? connectAddress = null,
            System.Threading.CancellationToken cancellationToken = default)
            => _networkManager.EnsurePortMappingsBatchAsync(maps, listenAddress, connectAddress, cancellationToken);

        public Task<bool> ArePortMappingsAlignedAsync(
            IEnumerable<PortProxyMap> maps,
            System.Threading.CancellationToken cancellationToken = default)
            => _networkManager.ArePortMappingsAlignedAsync(maps, cancellationToken);

        public Task<List<ContainerInfo>> GetAllContainersAsync()
            => _lifecycleManager.GetAllContainersAsync();

        /// <summary>
        /// Returns only the orchestrator's string, not the success/output/error tuple that
        /// WSLCommandExecutor produces.
        /// </summary>
        public Task<string> ExecuteWSLCommandAsync(string command)
            => _orchestrator.ExecuteWSLCommandAsync(command);
    }
}
