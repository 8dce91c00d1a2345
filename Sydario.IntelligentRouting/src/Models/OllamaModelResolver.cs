/*
 * Resolves a single Ollama model name from local model configurations, and only considers entries
 * that count as installed. An entry counts as installed when it has a non-blank Ollama name and is
 * either flagged installed, or has a download time together with an existing storage file or a
 * positive file size. The general resolver tries the user's router, text, deep-reasoning and code
 * defaults in that order, then the router, text, deep_reasoning and assistant tags, then the first
 * installed entry. The multimodal resolver tries the multimodal default and then the multimodal
 * tag. ResolveAsync puts a caller-supplied default on top, and failures become logged warnings and
 * a null result.
 */
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Models;

/// <summary>
/// 从本机已安装配置解析实际 Ollama 模型名（不依赖目录「推荐安装」）。
/// </summary>
public static class OllamaModelResolver
{
    /// <summary>
    /// This is only a hint value; none of this class's resolution methods return it.
    /// </summary>
    public const string CatalogHintFallback = "qwen3.5:9b";

    /// <summary>Catalog / 最终配置缺省提示（非运行时强制探活）。</summary>
    [Obsolete("Use CatalogHintFallback; runtime must resolve installed models.")]
    public const string LastResortFallback = "qwen3.5:9b";

    /// <summary>
    /// 仅从已安装配置解析模型名（不回退配置缺省「qwen3.5:9b」等）。
    /// </summary>
    public static async Task<string?> TryResolveInstalledAsync(
        IUserPreferencesService? userPreferencesService,
        IModelConfigurationService? modelConfigurationService,
        IWslContainerdLogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Cancellation is checked once, before any lookup. The resulting exception is caught
            // below and returned as null, like any other failure.
            cancellationToken.ThrowIfCancellationRequested();
            if (modelConfigurationService == null)
                return null;

            var all = await modelConfigurationService.GetAllConfigurationsAsync().ConfigureAwait(false);
            // File.Exists is evaluated for each configuration that is not flagged installed but
            // has a download time and a storage path, so this filter can touch the disk once per
            // entry.
            var installed = all
                .Where(m => !string.IsNullOrWhiteSpace(m.OllamaName) &&
                            (m.IsInstalled ||
                             (m.DownloadedAt.HasValue && !string.IsNullOrWhiteSpace(m.StoragePath) &&
                              File.Exists(m.StoragePath)) ||
                             (m.DownloadedAt.HasValue && m.FileSize > 0)))
                .ToList();

            if (installed.Count == 0)
            {
                logger?.LogWarning("本机无已安装模型，无法解析 Ollama 模型名");
                return null;
            }

            if (userPreferencesService != null)
            {
                var prefs = await userPreferencesService.GetUserPreferencesAsync().ConfigureAwait(false);
                // Each preference may match an installed entry's Ollama name, Id or Name, ignoring
                // case. For example, a router default that names an uninstalled model is skipped
                // and the text default is tried next.
                var fromPrefs = FirstInstalledMatch(installed,
                    prefs.DefaultRouterModelId,
                    prefs.DefaultTextModelId,
                    prefs.DefaultDeepReasoningModelId,
                    prefs.DefaultCodeModelId);
                if (fromPrefs != null)
                    return fromPrefs;
            }

            // The final installed[0] can always be read here because an empty list has already
            // returned null above.
            return Tag(installed, "router")
                ?? Tag(installed, "text")
                ?? Tag(installed, "deep_reasoning")
                ?? Tag(installed, "assistant")
                ?? installed[0].OllamaName;
        }
        catch (Exception ex)
        {
            logger?.LogWarning("解析已安装 Ollama 模型失败: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 解析本机已安装的多模态理解模型（图片/视频分析）。
    /// 优先级: UserPreferences.DefaultMultimodalModelId → 已安装模型中带 'multimodal' 标签
    /// → null（不硬编码特定 LLM 名，由调用方兜底）。
    /// </summary>
    public static async Task<string?> TryResolveMultimodalAsync(
        IUserPreferencesService? userPreferencesService,
        IModelConfigurationService? modelConfigurationService,
        IWslContainerdLogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (modelConfigurationService == null)
                return null;

            var all = await modelConfigurationService.GetAllConfigurationsAsync().ConfigureAwait(false);
            var installed = all
                .Where(m => !string.IsNullOrWhiteSpace(m.OllamaName) &&
                            (m.IsInstalled ||
                             (m.DownloadedAt.HasValue && !string.IsNullOrWhiteSpace(m.StoragePath) &&
                              File.Exists(m.StoragePath)) ||
                             (m.DownloadedAt.HasValue && m.FileSize > 0)))
                .ToList();
            if (installed.Count == 0)
                return null;

            if (userPreferencesService != null)
            {
                var prefs = await userPreferencesService.GetUserPreferencesAsync().ConfigureAwait(false);
                var fromPrefs = FirstInstalledMatch(installed, prefs.DefaultMultimodalModelId);
                if (fromPrefs != null)
                {
                    logger?.LogInformation("使用功能模型-多模态: {Model}", fromPrefs);
                    return fromPrefs;
                }
            }

            // Unlike the general resolver there is no first-entry fallback, so the result is null
            // when no installed model has the multimodal tag.
            return installed.FirstOrDefault(m =>
                    m.Tags.Any(t => string.Equals(t, "multimodal", StringComparison.OrdinalIgnoreCase)))
                ?.OllamaName;
        }
        catch (Exception ex)
        {
            logger?.LogWarning("解析多模态 Ollama 模型失败: {Error}", ex.Message);
            return null;
        }
    }

    public static async Task<string> ResolveAsync(
        IUserPreferencesService? userPreferencesService,
        IModelConfigurationService? modelConfigurationService,
        IWslContainerdLogger? logger = null,
        string? configuredDefault = null,
        CancellationToken cancellationToken = default)
    {
        var resolved = await TryResolveInstalledAsync(
            userPreferencesService, modelConfigurationService, logger, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(resolved))
            return resolved;

        // The configured default is used only when nothing installed resolves. It is trimmed and
        // returned even if that model has not been downloaded.
        if (!string.IsNullOrWhiteSpace(configuredDefault))
        {
            logger?.LogWarning("无已安装模型匹配，回退配置默认 {Model}（可能尚未下载）", configuredDefault);
            return configuredDefault.Trim();
        }

        // When neither the installed lookup nor the configured default yields a name, the caller
        // receives null.
        return null!;
    }

    private static string? FirstInstalledMatch(
        IReadOnlyList<Sydario.ModelManagement.Models.ModelConfiguration> installed,
        params string?[] candidates)
    {
        // Candidates are tried in argument order and blank ones are skipped, so the first
        // candidate with any match wins, not the best match across all candidates.
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;
            var normalized = candidate.Trim();
            // Within one candidate, the first configuration in list order that matches any of the
            // three fields is taken, and its Ollama name is returned even when the match came from
            // Id or Name.
            var match = installed.FirstOrDefault(m =>
                string.Equals(m.OllamaName, normalized, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.Id, normalized, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.Name, normalized, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match.OllamaName;
        }

        return null;
    }

    internal static string? Tag(IReadOnlyList<Sydario.ModelManagement.Models.ModelConfiguration> list, string tag)
    {
        // Tags are compared ignoring case, and the first entry in list order carrying the tag
        // decides the result; null means no entry has it.
        return list.FirstOrDefault(m =>
            m.Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)))
            ?.OllamaName;
    }
}
