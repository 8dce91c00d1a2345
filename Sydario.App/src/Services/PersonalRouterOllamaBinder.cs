/*
 * Rebinds the default router slot to a model that Ollama actually has: the personal model, or else
 * its base model. It saves that choice, then preloads the new model and unloads the old one.
 * Failures before the save throw and change nothing, while a failed preload after the save is only
 * logged.
 */
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelTraining.Personal;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.App.Services;

/// <summary>
/// Binds a personal model as the default router model: the Ollama model (or, when it is gone,
/// the base model it came from) becomes DefaultRouterModelId and is loaded resident; the router
/// model it replaces is unloaded unless another slot still uses it.
/// </summary>
public sealed class PersonalRouterOllamaBinder : IPersonalRouterOllamaBinder
{
    private readonly IUserPreferencesService _preferences;
    private readonly IOllamaModelManager _models;
    private readonly IOllamaInferenceManager _inference;
    private readonly IWslContainerdLogger _logger;

    public PersonalRouterOllamaBinder(
        IUserPreferencesService preferences,
        IOllamaModelManager models,
        IOllamaInferenceManager inference,
        IWslContainerdLogger logger)
    {
        _preferences = preferences;
        _models = models;
        _inference = inference;
        _logger = logger;
    }

    public async Task BindAsync(string ollamaModelName, string? fallbackBaseModel = null, CancellationToken ct = default)
    {
        // The trimmed name is what gets checked, saved and loaded.
        var name = ollamaModelName.Trim();
        if (!await _models.IsModelDownloadedAsync(name).ConfigureAwait(false))
        {
            // The call fails only when the personal model and the base model are both absent; a
            // blank fallback counts as absent.
            if (string.IsNullOrWhiteSpace(fallbackBaseModel) || !await _models.IsModelDownloadedAsync(fallbackBaseModel.Trim()).ConfigureAwait(false))
                throw new InvalidOperationException($"Ollama 中没有模型 {name}，也没有可回退的基座模型。");
            _logger.LogWarning("个人模型 {0} 不在 Ollama 中，改绑基座模型 {1}", name, fallbackBaseModel);
            name = fallbackBaseModel.Trim();
        }

        // A cancellation after this point can stop the preload after the new binding is saved, and
        // the old model then stays loaded.
        ct.ThrowIfCancellationRequested();
        var prefs = await _preferences.GetUserPreferencesAsync().ConfigureAwait(false);
        // Trimmed so that the comparisons below match slot values stored with surrounding spaces.
        var previous = prefs.DefaultRouterModelId?.Trim();
        prefs.DefaultRouterModelId = name;
        if (!await _preferences.SaveUserPreferencesAsync(prefs).ConfigureAwait(false))
            throw new InvalidOperationException("保存默认智能路由模型失败。");

        try
        {
            // An empty prompt only loads the model; keep_alive -1 keeps it resident.
            await _inference.GenerateTextAsync(new OllamaGenerateRequest
            {
                Model = name, Prompt = "", KeepAlive = "-1", Scenario = "router_bind"
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("预加载路由模型 {0} 失败（首轮对话时再加载）: {1}", name, ex.Message);
        }

        // Values are compared trimmed and case-insensitively, so a previous "model-a" still counts
        // as used when the text slot holds "Model-A ". The multimodal slot is checked here as
        // well.
        var stillUsed = new[]
        {
            prefs.DefaultTextModelId, prefs.DefaultDeepReasoningModelId, prefs.DefaultCodeModelId, prefs.DefaultMultimodalModelId
        }.Any(m => string.Equals(m?.Trim(), previous, StringComparison.OrdinalIgnoreCase));
        // The unload is skipped when there was no earlier router model, or when the same model was
        // bound again.
        if (!string.IsNullOrEmpty(previous) && !stillUsed && !string.Equals(previous, name, StringComparison.OrdinalIgnoreCase))
            await _inference.UnloadModelAsync(previous, ct).ConfigureAwait(false);

        _logger.LogInformation("默认智能路由模型已绑定: {0}", name);
    }
}
