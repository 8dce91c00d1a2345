namespace WslContainerd.Net.Internal;

/// <summary>
/// Container runtime orchestration interface
/// </summary>
internal interface IContainerRuntimeOrchestrator
{
    /// <summary>
    /// Ensure the container environment is installed and ready
    /// </summary>
    /// <param name="logCallback">Log callback</param>
    /// <returns>Whether the environment is ready</returns>
    Task<bool> EnsureEnvironmentAsync(Action<string>? logCallback = null);

    /// <summary>
    /// Check whether containerd is available
    /// </summary>
    /// <param name="logCallback">Log callback</param>
    /// <returns>Whether containerd is available</returns>
    Task<bool> IsAvailableAsync(Action<string>? logCallback = null);

    /// <summary>
    /// Get the containerd version
    /// </summary>
    /// <returns>Containerd version</returns>
    Task<string> GetVersionAsync();

    /// <summary>
    /// Run an image directly (pull → create → start → port mapping → verification)
    /// </summary>
    /// <param name="imageName">Docker Hub image name</param>
    /// <param name="containerName">Container name</param>
    /// <param name="ports">Port mappings (hostPort -> containerPort)</param>
    /// <param name="environment">Environment variables (Key -> Value)</param>
    /// <param name="volumes">Volume mappings (hostPath -> containerPath)</param>
    /// <param name="logCallback">Progress log callback</param>
    /// <returns>Whether the run succeeded</returns>
    Task<bool> RunContainerAsync(string imageName, string containerName, 
        Dictionary<string, string>? ports = null, 
        Dictionary<string, string>? environment = null, 
        Dictionary<string, string>? volumes = null, 
        Action<string>? logCallback = null);

    /// <summary>
    /// Execute a WSL command
    /// </summary>
    /// <param name="command">Command</param>
    /// <returns>Command result</returns>
    Task<string> ExecuteWSLCommandAsync(string command);
}
