/*
 * Derives every on-disk location for a prompt override from a root directory and an asset's
 * relative path. Each asset gets one folder, named by ToOverrideKey, under both overrides and
 * snapshots.
 */
namespace Sydario.IntelligentRouting.Prompt.Pack;

/// <summary>补丁仓物理布局（与 PromptHotReloader 同源）。</summary>
public static class PromptOverridePaths
{
    /// <summary>
    /// Backslashes become slashes, leading slashes are dropped, and the rest are joined by "__".
    /// For example, "\C_persona\zh.md" becomes "C_persona__zh.md", whose active file is
    /// root/overrides/C_persona__zh.md/active.md.
    /// </summary>
    public static string ToOverrideKey(string relativePath) =>
        relativePath.Replace('\\', '/').TrimStart('/').Replace("/", "__");

    public static string GetOverrideDir(string root, string relativePath) =>
        Path.Combine(root, "overrides", ToOverrideKey(relativePath));

    public static string ActivePath(string root, string relativePath) =>
        Path.Combine(GetOverrideDir(root, relativePath), "active.md");

    public static string CandidatePath(string root, string relativePath) =>
        Path.Combine(GetOverrideDir(root, relativePath), "candidate.md");

    public static string MetaPath(string root, string relativePath) =>
        Path.Combine(GetOverrideDir(root, relativePath), "meta.json");

    public static string SnapshotDir(string root, string relativePath) =>
        Path.Combine(root, "snapshots", ToOverrideKey(relativePath));
}
