namespace Sydario.ModelManagement.Services;

/// <summary>
/// GGUF 文件检查结果：单文件或一组分片（按序号从 00001 开始）。
/// </summary>
public sealed class GgufShardSet
{
    /// <summary>主文件（多分片时为第 1 片）的完整路径。</summary>
    public string PrimaryPath { get; init; } = string.Empty;

    /// <summary>全部分片的完整路径；单文件时只有一项。</summary>
    public IReadOnlyList<string> ShardPaths { get; init; } = Array.Empty<string>();

    /// <summary>所有分片的总字节数。</summary>
    public long TotalBytes { get; init; }

    /// <summary>去掉扩展名与分片后缀的基础名称。</summary>
    public string DisplayBaseName { get; init; } = string.Empty;

    /// <summary>是否为多分片模型。</summary>
    public bool IsSharded => ShardPaths.Count > 1;
}
