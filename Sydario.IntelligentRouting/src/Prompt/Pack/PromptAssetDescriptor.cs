namespace Sydario.IntelligentRouting.Prompt.Pack;

/// <summary>
/// Prompt Management — 资产注册描述（Domain 元数据）。
/// 物理路径仍由 <see cref="PromptPackPaths"/> 解析；覆盖路径委托 <see cref="PromptOverridePaths"/>。
/// </summary>
public sealed class PromptAssetDescriptor
{
    /// <summary>
    /// Relative to the prompt pack root; also the source for the override key.
    /// </summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>A/B/C，与 registry.json 中 layer 字段一致。</summary>
    public string Layer { get; init; } = string.Empty;

    /// <summary>可编辑（可写 overrides/）。</summary>
    public bool Editable { get; init; }

    /// <summary>运行时存在 __Section__ 块切片。</summary>
    public bool HasSlots { get; init; }

    /// <summary>管理页展示名（中文）。</summary>
    public string DisplayNameZh { get; init; } = string.Empty;
}
