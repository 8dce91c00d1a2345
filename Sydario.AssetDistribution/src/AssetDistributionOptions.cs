/*
 * Holds the CDN distribution settings under the configuration key in SectionName. The Http path
 * templates may contain {dataRoot}, which AssetAcquireService replaces with its data root.
 */
namespace Sydario.AssetDistribution;

public sealed class AssetDistributionOptions
{
    public const string SectionName = "AssetDistribution";

    public string Provider { get; set; } = "HttpCdn";

    public string ProductVersion { get; set; } = "1.0.0";

    public HttpCdnOptions Http { get; set; } = new();
}

public sealed class HttpCdnOptions
{
    public string BaseUrl { get; set; } = "https://releases.cdn.example/";

    public bool SupportRange { get; set; } = true;

    public int ConnectTimeoutSeconds { get; set; } = 20;

    /// <summary>
    /// Clamped to the range 1 to 8 before manifest fetches are retried.
    /// </summary>
    public int MaxAttempts { get; set; } = 4;

    public string CheckpointDir { get; set; } = "{dataRoot}/cache/cdn-checkpoints";

    public string StagingDir { get; set; } = "{dataRoot}/cache/cdn-staging";

    public string ManifestCacheDir { get; set; } = "{dataRoot}/cache/cdn-manifests";
}
