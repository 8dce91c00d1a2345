/*
 * Asset acquisition contract. It ensures runtime assets under an app base directory, looks up a
 * model artifact by name or ID and may return null, and downloads a model tar into a directory,
 * returning a string.
 */
using Sydario.AssetDistribution.Models;

namespace Sydario.AssetDistribution;

public interface IAssetAcquireService
{
    Task<AssetAcquireResult> EnsureRuntimeAssetsAsync(
        string appBaseDirectory,
        IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<ModelArtifact?> TryFindModelArtifactAsync(
        string ollamaNameOrId,
        CancellationToken cancellationToken = default);

    Task<string> DownloadModelTarAsync(
        string ollamaNameOrId,
        string destinationDirectory,
        IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
