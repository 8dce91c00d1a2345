namespace Sydario.AssetDistribution.Models;

/// <summary>
/// CDN 获取进度（阶段、组件、文件与字节数）。Phase 取值如 manifest / download / verify / extract / skip / complete。
/// </summary>
public sealed record AcquireProgress
{
    public string? Phase { get; init; }

    /// <summary>Manifest 中的组件或模型 id。</summary>
    public string? ComponentId { get; init; }

    public string? FileName { get; init; }

    public string? Message { get; init; }

    public long BytesReceived { get; init; }

    /// <summary>总字节数；未知时为 null。</summary>
    public long? TotalBytes { get; init; }

    public long BytesPerSecond { get; init; }

    /// <summary>按字节计算的百分比（0..100）；总字节数未知时为 null。</summary>
    public double? Percent => TotalBytes is > 0 ? BytesReceived * 100.0 / TotalBytes.Value : null;
}
