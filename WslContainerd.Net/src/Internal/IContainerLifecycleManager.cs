using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net.Internal;

/// <summary>
/// Container lifecycle management interface
/// </summary>
internal interface IContainerLifecycleManager
{
    /// <summary>
    /// Start a named container
    /// </summary>
    /// <param name="containerName">Container name</param>
    /// <param name="logCallback">Log callback</param>
    /// <returns>Whether the container started</returns>
    Task<bool> StartContainerAsync(string containerName, Action<string>? logCallback = null);

    /// <summary>
    /// Stop a named container
    /// </summary>
    /// <param name="containerName">Container name</param>
    /// <returns>Whether the container stopped</returns>
    Task<bool> StopContainerAsync(string containerName);

    /// <summary>
    /// Create a container
    /// </summary>
    /// <param name="containerName">Container name</param>
    /// <param name="imageName">Image name</param>
    /// <param name="environment">Environment variables</param>
    /// <param name="ports">Port mappings</param>
    /// <param name="volumes">Volume mappings</param>
    /// <param name="logCallback">Log callback</param>
    /// <returns>Whether the container was created</returns>
    Task<bool> CreateContainerAsync(string containerName, string imageName, 
        Dictionary<string, string>? environment = null, 
        Dictionary<string, string>? ports = null, 
        Dictionary<string, string>? volumes = null, 
        Action<string>? logCallback = null);

    /// <summary>
    /// Remove a container
    /// </summary>
    /// <param name="containerName">Container name</param>
    /// <returns>Whether the container was removed</returns>
    Task<bool> RemoveContainerAsync(string containerName);

    /// <summary>
    /// Check whether a container is running
    /// </summary>
    /// <param name="containerName">Container name</param>
    /// <param name="logCallback">Log callback</param>
    /// <returns>Whether the container is running</returns>
    Task<bool> IsContainerRunningAsync(string containerName, Action<string>? logCallback = null);

    /// <summary>
    /// Get container information
    /// </summary>
    /// <param name="containerName">Container name</param>
    /// <returns>Container information</returns>
    Task<ContainerInfo?> GetContainerInfoAsync(string containerName);

    /// <summary>
    /// List containers
    /// </summary>
    /// <returns>Container list</returns>
    Task<List<ContainerInfo>> ListContainersAsync();

    /// <summary>
    /// Check whether a container exists
    /// </summary>
    /// <param name="containerName">Container name</param>
    /// <returns>Whether the container exists</returns>
    Task<bool> ContainerExistsAsync(string containerName);

    /// <summary>
    /// Get container logs
    /// </summary>
    /// <param name="containerName">Container name</param>
    /// <param name="tail">Number of lines</param>
    /// <returns>Container logs</returns>
    Task<string> GetContainerLogsAsync(string containerName, int tail = 100);

    /// <summary>
    /// Get all containers, including stopped ones
    /// </summary>
    /// <returns>Container list</returns>
    Task<List<ContainerInfo>> GetAllContainersAsync();
}
