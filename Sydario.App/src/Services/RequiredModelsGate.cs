/*
 * Decides whether the router and deep-reasoning slots in the user's preferences name models that
 * Ollama reports as downloaded. EvaluateAsync runs one evaluation at a time: it reads the
 * preferences, normalizes each bound id and asks IsPresentAsync, which retries once after a short
 * pause. The new status replaces the stored one, and only when its list of missing slots differs
 * from the previous one is it logged and StatusChanged raised. The optional personal artifact
 * store never changes the outcome; it only adds a warning for a trained model that Ollama does not
 * list.
 */
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelTraining.Personal;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.App.Services;

/// <summary>
/// Checks the required model slots (intelligent router, deep reasoning) of the user's preferences
/// against Ollama (<c>/api/show</c>): a slot is satisfied when it is bound and Ollama has the
/// model. The last result is kept and <see cref="StatusChanged"/> fires when the outcome changes.
/// </summary>
public sealed class RequiredModelsGate : IRequiredModelsGate
{
    /// <summary>Pause before the second look-up of a missing model (Ollama cold start).</summary>
    private static readonly TimeSpan ColdStartRetryDelay = TimeSpan.FromSeconds(1);

    private readonly IUserPreferencesService _preferences;
    private readonly WslContainerd.Ollama.IOllamaService _ollama;
    private readonly IWslContainerdLogger _logger;
    private readonly IPersonalArtifactStore? _personalArtifacts;
    /// <summary>
    /// One permit, so comparing with _lastStatus and storing the new status cannot interleave
    /// between two concurrent evaluations.
    /// </summary>
    private readonly SemaphoreSlim _evaluateLock = new(1, 1);
    private RequiredModelsStatus? _lastStatus;

    public RequiredModelsGate(
        IUserPreferencesService preferences,
        WslContainerd.Ollama.IOllamaService ollama,
        IWslContainerdLogger logger,
        IPersonalArtifactStore? personalArtifacts = null)
    {
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _ollama = ollama ?? throw new ArgumentNullException(nameof(ollama));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _personalArtifacts = personalArtifacts;
    }

    public event EventHandler? StatusChanged;

    /// <summary>
    /// Null until the first evaluation finishes; the volatile read pairs with the write inside
    /// EvaluateAsync.
    /// </summary>
    public RequiredModelsStatus? LastStatus => Volatile.Read(ref _lastStatus);

    /// <summary>Trimmed model id without a trailing ":latest"; null when blank.</summary>
    public static string? NormalizeId(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return null;
        // The second Trim and the length check turn an id that is blank once the suffix is
        // removed, such as ":latest" alone, into null.
        var id = RouterModelNaming.StripOllamaLatest(modelId.Trim()).Trim();
        return id.Length == 0 ? null : id;
    }

    public async Task<RequiredModelsStatus> EvaluateAsync(CancellationToken cancellationToken = default)
    {
        await _evaluateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        RequiredModelsStatus status;
        bool changed;
        try
        {
            var prefs = await _preferences.GetUserPreferencesAsync().ConfigureAwait(false);
            var missing = new List<string>();
            // These labels become MissingModels in this order, router first, so the summary names
            // slots by their display text.
            foreach (var (label, configured) in new[]
                     {
                         ("智能路由模型", prefs.DefaultRouterModelId),
                         ("深度思考模型", prefs.DefaultDeepReasoningModelId),
                     })
            {
                cancellationToken.ThrowIfCancellationRequested();
                var id = NormalizeId(configured);
                // An unbound slot counts as missing without any Ollama call.
                if (id is null || !await IsPresentAsync(id, cancellationToken).ConfigureAwait(false))
                    missing.Add(label);
            }

            status = missing.Count == 0 ? RequiredModelsStatus.Ready() : RequiredModelsStatus.NotReady(missing.ToArray());
            // With no earlier status SameOutcomeAs is false, so the first evaluation always logs
            // and raises StatusChanged.
            changed = !status.SameOutcomeAs(_lastStatus);
            Volatile.Write(ref _lastStatus, status);
        }
        finally
        {
            _evaluateLock.Release();
        }

        // Raised after the lock is released, so a handler that calls EvaluateAsync again does not
        // wait on a permit this run still holds.
        if (changed)
        {
            _logger.LogInformation("必需模型门禁: {0}", status.SummaryMessage);
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        return status;
    }

    private async Task<bool> IsPresentAsync(string id, CancellationToken cancellationToken)
    {
        // The Ollama look-ups take no token; only the pause and the artifact query can be
        // cancelled.
        if (await _ollama.IsModelDownloadedAsync(id).ConfigureAwait(false)) return true;

        // A cold Ollama may answer the first look-up late or not at all: ask once more.
        await Task.Delay(ColdStartRetryDelay, cancellationToken).ConfigureAwait(false);
        if (await _ollama.IsModelDownloadedAsync(id).ConfigureAwait(false)) return true;

        if (_personalArtifacts is not null)
        {
            try
            {
                var artifact = await _personalArtifacts.FindByOllamaModelNameAsync(id, cancellationToken).ConfigureAwait(false);
                if (artifact is not null)
                    _logger.LogWarning("个人路由模型 {0} 已训练但未在 Ollama 中注册", id);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug("查询个人模型产物失败: {0}", ex.Message);
            }
        }

        return false;
    }
}
