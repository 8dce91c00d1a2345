using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.Utils;

/// <summary>
/// Resolves the Ollama names of the chat models to warm up: those bound in the preferences
/// (router, text, deep reasoning, code) that are also installed. Nothing is guessed: no binding or
/// no installed match gives an empty list.
/// </summary>
public sealed class ModelNameResolver
{
    private readonly IUserPreferencesService _preferences;
    private readonly IModelConfigurationService _configurations;
    private readonly IWslContainerdLogger _logger;

    public ModelNameResolver(
        IUserPreferencesService preferences,
        IModelConfigurationService configurations,
        IWslContainerdLogger logger)
    {
        _preferences = preferences;
        _configurations = configurations;
        _logger = logger;
    }

    /// <summary>Distinct Ollama names, in binding order (router first).</summary>
    public async Task<List<string>> ResolveModelsForWarmupAsync()
    {
        var result = new List<string>();
        try
        {
            var all = await _configurations.GetAllConfigurationsAsync().ConfigureAwait(false);
            // Same notion of installed as OllamaModelResolver (routing).
            var installed = all
                .Where(m => !string.IsNullOrWhiteSpace(m.OllamaName) &&
                            (m.IsInstalled || (m.DownloadedAt.HasValue && (m.FileSize > 0 ||
                                (!string.IsNullOrWhiteSpace(m.StoragePath) && File.Exists(m.StoragePath))))))
                .ToList();

            var prefs = await _preferences.GetUserPreferencesAsync().ConfigureAwait(false);
            foreach (var bound in new[]
                     {
                         prefs.DefaultRouterModelId, prefs.DefaultTextModelId,
                         prefs.DefaultDeepReasoningModelId, prefs.DefaultCodeModelId
                     })
            {
                if (string.IsNullOrWhiteSpace(bound))
                    continue;
                var match = Find(installed, bound.Trim());
                if (match is null)
                {
                    _logger.LogWarning("已绑定的模型 {0} 未安装，跳过预热", bound);
                    continue;
                }
                if (!result.Contains(match.OllamaName, StringComparer.OrdinalIgnoreCase))
                    result.Add(match.OllamaName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("解析预热模型失败: {0}", ex.Message);
        }

        return result;
    }

    private static ModelConfiguration? Find(IEnumerable<ModelConfiguration> installed, string id) =>
        installed.FirstOrDefault(m =>
            string.Equals(m.OllamaName, id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(m.Name, id, StringComparison.OrdinalIgnoreCase));
}
