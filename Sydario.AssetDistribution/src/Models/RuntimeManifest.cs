namespace Sydario.AssetDistribution.Models;

/// <summary>
/// 按产品版本发布的运行时 Manifest（CDN 上 v{版本}/manifest.json），JSON 属性名不区分大小写。
/// </summary>
public sealed class RuntimeManifest
{
    public List<RuntimeComponent> Components { get; set; } = [];
}

/// <summary>运行时组件：id、相对 CDN 根的路径、SHA256 与字节数。</summary>
public sealed class RuntimeComponent
{
    public string Id { get; set; } = "";

    public string Path { get; set; } = "";

    public string? Sha256 { get; set; }

    /// <summary>0 或负数表示未知。</summary>
    public long SizeBytes { get; set; }
}
