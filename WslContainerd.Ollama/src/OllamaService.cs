/*
 * Implements the Ollama service facade by forwarding calls to five managers: container lifecycle,
 * models, inference, GPU and network. A few methods add logic of their own. GetStatusAsync grades
 * health in stages. The chat helpers wrap one user message in a request. WarmupAsync loads a list
 * of models with a one-prompt generation, under a concurrency limit and a per-model timeout, and
 * gathers the timings into one result.
 */
using System.Diagnostics;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Services.Abstractions;

namespace WslContainerd.Ollama;

/// <summary>
/// IOllamaService 的实现，把调用分派给各管理器。
/// </summary>
public sealed class OllamaService : IOllamaService
{
    private readonly IWslContainerdLogger _logger;
    private readonly IOllamaContainerManager _container;
    private readonly IOllamaModelManager _models;
    private readonly IOllamaInferenceManager _inference;
    private readonly IOllamaGpuManager _gpu;
    private readonly IOllamaNetworkManager _network;

    public OllamaService(
        IWslContainerdLogger logger,
        IOllamaContainerManager containerManager,
        IOllamaModelManager modelManager,
        IOllamaInferenceManager inferenceManager,
        IOllamaGpuManager gpuManager,
        IOllamaNetworkManager networkManager)
    {
        _logger = logger;
        _container = containerManager;
        _models = modelManager;
        _inference = inferenceManager;
        _gpu = gpuManager;
        _network = networkManager;
    }

    public string ServiceName => "ollama";

    public string DisplayName => "Ollama AI 推理服务";

    public Task<bool> IsRunningAsync() => _container.IsRunningAsync();

    /// <summary>
    /// Passes a null storage path, which leaves the choice of storage to the container manager.
    /// </summary>
    public Task<bool> StartAsync(Action<string> logCallback = null) => _container.StartAsync(null, logCallback);

    public Task<bool> StartAsync(string storagePath, Action<string>? logCallback = null) => _container.StartAsync(storagePath, logCallback);

    public Task<bool> StopAsync() => _container.StopAsync();

    /// <summary>
    /// Graded in order: container not running gives Stopped, container running with a silent API
    /// gives Warning, and otherwise Running with a version. Any exception gives Error carrying its
    /// message. Every branch reports the default port.
    /// </summary>
    public async Task<ServiceStatus> GetStatusAsync()
    {
        try
        {
            if (!await _container.IsRunningAsync().ConfigureAwait(false))
                return new ServiceStatus(ServiceName, DisplayName, ServiceState.Stopped, "Ollama 容器未运行") { Port = OllamaEndpoint.DefaultPort };

            if (!await _network.IsApiReachableAsync().ConfigureAwait(false))
                return new ServiceStatus(ServiceName, DisplayName, ServiceState.Warning, "Ollama 容器运行中，但接口未应答")
                {
                    Port = OllamaEndpoint.DefaultPort,
                    HealthCheckMessage = "API 不可达"
                };

            // The version is fetched only after the API has been shown to answer.
            var version = await _models.GetVersionAsync().ConfigureAwait(false);
            return new ServiceStatus(ServiceName, DisplayName, ServiceState.Running, "Ollama 运行正常")
            {
                Port = OllamaEndpoint.DefaultPort,
                IsHealthy = true,
                Version = version,
                HealthCheckMessage = "API 可达"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取 Ollama 状态失败");
            return new ServiceStatus(ServiceName, DisplayName, ServiceState.Error, ex.Message) { Port = OllamaEndpoint.DefaultPort };
        }
    }

    public Task<bool> TestConnectionAsync() => _network.IsApiReachableAsync();

    public Task<string> GetVersionAsync() => _models.GetVersionAsync();

    public async Task<string> GetServiceInfoAsync()
    {
        // Unlike GetStatusAsync, there is no catch here, so exceptions from either call reach the
        // caller.
        var running = await _container.IsRunningAsync().ConfigureAwait(false);
        var version = await _models.GetVersionAsync().ConfigureAwait(false);
        return $"{DisplayName}{Environment.NewLine}容器: {(running ? "运行中" : "未运行")}{Environment.NewLine}接口: {OllamaEndpoint.Resolve()}{Environment.NewLine}版本: {version}";
    }

    public Task<bool> WaitForHostApiReadyAsync(Action<string>? logCallback = null) => _network.WaitForHostApiReadyAsync(logCallback);

    public Task<string> ListModelsAsync() => _models.ListModelsAsync();

    public Task<List<OllamaModel>> GetDownloadedModelsAsync() => _models.GetDownloadedModelsAsync();

    public Task<bool> IsModelDownloadedAsync(string modelName) => _models.IsModelDownloadedAsync(modelName);

    public Task<bool> DownloadModelAsync(string modelName, Action<DownloadProgressInfo>? progressCallback = null, CancellationToken cancellationToken = default) =>
        _models.DownloadModelAsync(modelName, progressCallback, cancellationToken);

    public Task<bool> DeleteModelAsync(string modelName) => _models.DeleteModelAsync(modelName);

    public Task<OllamaModel?> GetModelInfoAsync(string modelName) => _models.GetModelInfoAsync(modelName);

    public Task<string> GenerateSimpleTextAsync(string model, string prompt, float temperature = 0.7f, string? purpose = null) =>
        _inference.GenerateSimpleTextAsync(model, prompt, temperature, purpose);

    public async Task<string> ChatSimpleAsync(string model, string message, float temperature = 0.7f)
    {
        try
        {
            var resp = await _inference.ChatAsync(new OllamaChatRequest
            {
                Model = model,
                Messages = new List<OllamaChatMessage> { new() { Role = "user", Content = message } },
                Temperature = temperature,
                Scenario = "简单对话"
            }).ConfigureAwait(false);
            // A missing message and a failure both return an empty string, so the caller cannot
            // tell an empty reply from an error.
            return resp.Message?.Content ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Ollama 简单对话失败 model={0}: {1}", model, ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Stream = true marks the request as streaming. Delivering the text pieces to progressCallback
    /// is left to the inference manager.
    /// </summary>
    public Task StreamChatAsync(string model, string message, Action<string> progressCallback, float temperature = 0.7f) =>
        _inference.StreamChatAsync(new OllamaChatRequest
        {
            Model = model,
            Messages = new List<OllamaChatMessage> { new() { Role = "user", Content = message } },
            Temperature = temperature,
            Stream = true,
            Scenario = "流式对话"
        }, progressCallback);

    public Task<bool> CheckGpuSupportAsync() => _gpu.CheckGpuSupportAsync();

    public Task<string> GetGpuInfoAsync() => _gpu.GetGpuInfoAsync();

    public Task<bool> CheckPortMappingAsync() => _network.CheckPortMappingAsync();

    public Task<bool> FixPortMappingAsync() => _network.FixPortMappingAsync();

    public Task<string> GetConnectionDiagnosticsAsync() => _network.GetConnectionDiagnosticsAsync();

    public async Task<WarmupResult> WarmupAsync(IEnumerable<string> models, WarmupOptions options, Action<string>? logCallback = null)
    {
        var total = Stopwatch.StartNew();
        // Blank names are dropped and duplicates removed case-insensitively, keeping the first
        // spelling, so "Llama3" and "llama3" are warmed once.
        var names = models.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Parallelism of 0 or less is raised to 1. With Parallelism 2 and five models, at most two
        // warmups run at once.
        using var gate = new SemaphoreSlim(Math.Max(1, options.Parallelism));
        // All tasks start at once and wait on the gate. WhenAll returns results in the order of
        // names, whatever order they finish in.
        var results = await Task.WhenAll(names.Select(async name =>
        {
            // No token is passed, so a queued wait cannot be cancelled.
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await WarmupOneAsync(name, options, logCallback).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally, so an unexpected exception does not leave later models
                // waiting forever.
                gate.Release();
            }
        })).ConfigureAwait(false);

        return new WarmupResult
        {
            Success = results.All(r => r.Success),
            TotalDurationMs = total.ElapsedMilliseconds,
            ModelResults = results.ToList()
        };
    }

    private async Task<WarmupModelResult> WarmupOneAsync(string model, WarmupOptions options, Action<string>? logCallback)
    {
        var sw = Stopwatch.StartNew();
        // The timer starts after the gate is acquired, so time spent queued does not count against
        // the model. A configured value below 1 becomes 1 second.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, options.TimeoutSecondsPerModel)));
        try
        {
            logCallback?.Invoke($"[Warmup] 预热 {model}…");
            // A tiny prompt with NumPredict tokens forces the model to load while generating
            // almost nothing.
            var resp = await _inference.GenerateTextAsync(new OllamaGenerateRequest
            {
                Model = model,
                Prompt = "hi",
                NumPredict = options.NumPredict,
                Scenario = "模型预热"
            }, cts.Token).ConfigureAwait(false);
            // LoadDuration is taken from the Ollama response and is in nanoseconds.
            return new WarmupModelResult { ModelName = model, Success = true, DurationMs = sw.ElapsedMilliseconds, LoadDurationNs = resp.LoadDuration };
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return new WarmupModelResult { ModelName = model, DurationMs = sw.ElapsedMilliseconds, ErrorMessage = $"超过 {options.TimeoutSecondsPerModel} 秒未完成" };
        }
        catch (Exception ex)
        {
            _logger.LogWarning("预热模型 {0} 失败: {1}", model, ex.Message);
            return new WarmupModelResult { ModelName = model, DurationMs = sw.ElapsedMilliseconds, ErrorMessage = ex.Message };
        }
    }
}
