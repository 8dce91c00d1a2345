using Sydario.Memory.Models;

namespace Sydario.Memory.Integration;

/// <summary>
/// 记忆压缩选项
/// </summary>
public class CompressionOptions
{
    /// <summary>
    /// 模型名称
    /// </summary>
    public string? ModelName { get; set; }

    /// <summary>
    /// 压缩比
    /// </summary>
    public float TargetRatio { get; set; } = 0.5f;

    /// <summary>
    /// 最大长度
    /// </summary>
    public int MaxLength { get; set; } = 500;

    /// <summary>
    /// 是否保留关键信息
    /// </summary>
    public bool PreserveKeyInformation { get; set; } = true;
}

/// <summary>
/// 摘要选项
/// </summary>
public class SummaryOptions
{
    /// <summary>
    /// 摘要类型
    /// </summary>
    public SummaryType Type { get; set; }

    /// <summary>
    /// 最大长度
    /// </summary>
    public int MaxLength { get; set; } = 200;

    /// <summary>
    /// 是否包含关键信息
    /// </summary>
    public bool IncludeKeyInformation { get; set; } = true;

    /// <summary>
    /// 模型名称
    /// </summary>
    public string? ModelName { get; set; }
}

/// <summary>
/// 记忆冲突信息
/// </summary>
public class MemoryConflict
{
    /// <summary>
    /// 冲突类型
    /// </summary>
    public ConflictType Type { get; set; }

    /// <summary>
    /// 相关记忆ID
    /// </summary>
    public string[] ConflictingMemoryIds { get; set; } = Array.Empty<string>();

    /// <summary>
    /// 冲突程度
    /// </summary>
    public float Severity { get; set; }

    /// <summary>
    /// 冲突描述
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 建议解决方案
    /// </summary>
    public string SuggestedResolution { get; set; } = string.Empty;
}
