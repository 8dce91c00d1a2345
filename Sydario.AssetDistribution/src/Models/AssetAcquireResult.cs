/*
 * Reports the outcome of a runtime component acquire: whether it succeeded, an error text, and
 * which component ids were fetched or skipped.
 */
namespace Sydario.AssetDistribution.Models;

/// <summary>运行时组件获取结果。</summary>
public sealed class AssetAcquireResult
{
    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>本次新下载就绪的组件 id。</summary>
    public IReadOnlyList<string> AcquiredComponentIds { get; init; } = [];

    /// <summary>本地已就绪而跳过的组件 id。</summary>
    public IReadOnlyList<string> SkippedComponentIds { get; init; } = [];
}
