using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net.Internal;

/// <summary>
/// Container image management interface
/// </summary>
internal interface IContainerImageManager
{
    /// <summary>
    /// Pull an image from a registry
    /// </summary>
    /// <param name="imageName">Image name</param>
    /// <param name="logCallback">Log callback</param>
    /// <returns>Whether the pull succeeded</returns>
    Task<bool> PullImageAsync(string imageName, Action<string>? logCallback = null);

    /// <summary>
    /// Load an image from a tar file
    /// </summary>
    /// <param name="imagePath">Image tar path</param>
    /// <param name="targetImageName">Target image name</param>
    /// <param name="logCallback">Log callback</param>
    /// <returns>Whether the load succeeded</returns>
    Task<bool> LoadImageAsync(string imagePath, string targetImageName, Action<string>? logCallback = null);

    /// <summary>
    /// Remove an image
    /// </summary>
    /// <param name="imageName">Image name</param>
    /// <returns>Whether the image was removed</returns>
    Task<bool> RemoveImageAsync(string imageName);

    /// <summary>
    /// Check whether an image exists
    /// </summary>
    /// <param name="imageName">Image name</param>
    /// <param name="logCallback">Log callback</param>
    /// <returns>Whether the image exists</returns>
    Task<bool> ImageExistsAsync(string imageName, Action<string>? logCallback = null);

    /// <summary>
    /// List images
    /// </summary>
    /// <returns>Image list</returns>
    Task<List<ImageInfo>> ListImagesAsync();
}
