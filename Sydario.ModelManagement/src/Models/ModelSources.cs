/*
 * Lowercase string constants for a model's source and its local import kind, each with a
 * display-name lookup that trims and lowercases the input before matching.
 */
namespace Sydario.ModelManagement.Models;

/// <summary>
/// 模型来源（推荐 / 导入 / 个人）。
/// </summary>
public static class ModelSources
{
    /// <summary>内置官方推荐。</summary>
    public const string Recommended = "recommended";
    /// <summary>第三方导入。</summary>
    public const string Imported = "imported";
    /// <summary>个人团队或自建封装。</summary>
    public const string Personal = "personal";
    /// <summary>
    /// Equals the default Source of ModelConfiguration, but GetDisplayName has no arm for it, so it
    /// displays as 其他.
    /// </summary>
    public const string Unknown = "unknown";

    public static string GetDisplayName(string source) => source?.Trim().ToLowerInvariant() switch
    {
        Recommended => "推荐",
        Imported => "导入",
        Personal => "个人",
        _ => "其他"
    };
}

/// <summary>
/// 本地 GGUF / Ollama 导入方式。
/// </summary>
public static class ModelImportKinds
{
    public const string GgufFile = "gguf";
    public const string LocalOllama = "local_ollama";

    /// <summary>
    /// Null, blank or unknown kinds fall back to the generic 导入 label.
    /// </summary>
    public static string GetDisplayName(string kind) => kind?.Trim().ToLowerInvariant() switch
    {
        GgufFile => "GGUF 文件",
        LocalOllama => "本机 Ollama",
        _ => "导入"
    };
}
