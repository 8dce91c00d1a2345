namespace Sydario.AssetDistribution;

/// <summary>以相对路径下载到本地文件。</summary>
public interface IAssetTransport
{
    /// <param name="expectedSha256">非空时校验内容 SHA256。</param>
    /// <param name="expectedSizeBytes">非空时校验大小。</param>
    Task DownloadToFileAsync(
        string relativeUrlPath,
        string destinationFile,
        string? expectedSha256,
        long? expectedSizeBytes,
        IProgress<Models.AcquireProgress>? progress,
        CancellationToken cancellationToken);
}
