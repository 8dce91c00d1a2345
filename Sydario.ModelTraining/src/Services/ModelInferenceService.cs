/*
 * Puts an in-memory registry of models deployed through this service in front of an inference
 * engine. DeployModelAsync validates the file, registers it with the engine, records its info and
 * type under a lock, then warms it up. InferAsync checks availability, adds model type, file path
 * and output format from that registry to the request context, and delegates to the engine.
 * Lookups try the local registry first and fall back to the engine, so models the engine loaded by
 * other means still count as available.
 */
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Engines;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 模型推理服务
/// </summary>
public class ModelInferenceService : IModelInferenceService
{
    private readonly IWslContainerdLogger _logger;
    private readonly IInferenceEngine _inferenceEngine;
    /// <summary>
    /// Keyed by model id, and every access goes through _lockObject because deploys, undeploys and
    /// the concurrent calls from BatchInferAsync can overlap.
    /// </summary>
    private readonly Dictionary<string, DeployedModelEntry> _deployedModels;
    private readonly object _lockObject = new object();

    public ModelInferenceService(
        IWslContainerdLogger logger,
        IInferenceEngine inferenceEngine)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _inferenceEngine = inferenceEngine ?? throw new ArgumentNullException(nameof(inferenceEngine));
        _deployedModels = new Dictionary<string, DeployedModelEntry>();
    }

    /// <summary>
    /// 执行模型推理
    /// </summary>
    /// <param name="request">推理请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>推理结果</returns>
    public async Task<InferenceResult> InferAsync(
        InferenceRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing request id is filled in place, so the caller's request object carries the
            // generated id afterwards.
            if (string.IsNullOrEmpty(request.RequestId))
            {
                request.RequestId = Guid.NewGuid().ToString();
            }

            _logger.LogInformation(
                "执行模型推理: 模型ID={ModelId}, 请求ID={RequestId}",
                request.ModelId, request.RequestId);

            // 检查模型是否可用
            var isAvailable = await IsModelAvailableAsync(request.ModelId, cancellationToken);
            // An unavailable model produces a failed result rather than an exception.
            if (!isAvailable)
            {
                return new InferenceResult
                {
                    ModelId = request.ModelId,
                    RequestId = request.RequestId,
                    Success = false,
                    ErrorMessage = "模型未部署或不可用",
                    EndTime = DateTime.UtcNow
                };
            }

            // Only models in the local registry are enriched; engine-only models reach the engine
            // with the context unchanged.
            EnrichRequestContext(request);

            // 使用推理引擎执行推理
            var result = await _inferenceEngine.InferAsync(request, cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            // Failures, cancellation included, are returned as a failed result carrying the
            // exception message.
            _logger.LogError(ex, "模型推理失败: 模型ID={ModelId}", request.ModelId);
            return new InferenceResult
            {
                ModelId = request.ModelId,
                RequestId = request.RequestId,
                Success = false,
                ErrorMessage = ex.Message,
                EndTime = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// 批量推理
    /// </summary>
    /// <param name="requests">推理请求数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>推理结果数组</returns>
    public async Task<InferenceResult[]> BatchInferAsync(
        InferenceRequest[] requests,
        CancellationToken cancellationToken = default)
    {
        // All requests run concurrently, and the result array keeps the order of the requests.
        // Each failure shows up as its own failed result because InferAsync catches its
        // exceptions.
        var tasks = requests.Select(r => InferAsync(r, cancellationToken));
        return await Task.WhenAll(tasks);
    }

    /// <summary>
    /// 获取模型信息
    /// </summary>
    /// <param name="modelId">模型ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>模型信息</returns>
    public Task<ModelInfo?> GetModelInfoAsync(
        string modelId,
        CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            // The cached info is either the engine's own or one built from the trained-model
            // record at deploy time.
            if (_deployedModels.TryGetValue(modelId, out var entry))
            {
                return Task.FromResult<ModelInfo?>(entry.ModelInfo);
            }
        }

        return _inferenceEngine.GetModelInfoAsync(modelId);
    }

    /// <summary>
    /// 检查模型是否可用
    /// </summary>
    /// <param name="modelId">模型ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>模型是否可用</returns>
    public Task<bool> IsModelAvailableAsync(
        string modelId,
        CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            // A registry hit answers without asking the engine; otherwise the engine's loaded
            // state decides.
            if (_deployedModels.ContainsKey(modelId))
            {
                return Task.FromResult(true);
            }
        }

        return _inferenceEngine.IsModelLoadedAsync(modelId);
    }

    /// <summary>
    /// 部署模型到推理引擎
    /// </summary>
    public async Task DeployModelAsync(
        UserTrainedModel model,
        CancellationToken cancellationToken = default)
    {
        // These two checks give a descriptive error before the engine is touched; the bootstrap
        // service checks the file first so that it skips the model instead of landing here.
        if (string.IsNullOrWhiteSpace(model.ModelFilePath))
        {
            throw new InvalidOperationException(
                $"模型部署失败：未记录模型文件路径。\n" +
                $"模型ID: {model.Id}\n" +
                $"模型名: {model.ModelName}\n" +
                "请重新训练以生成产物，或检查数据库中的 model_file_path。");
        }

        if (!File.Exists(model.ModelFilePath))
        {
            throw new FileNotFoundException(
                $"模型部署失败：模型文件不存在。\n" +
                $"模型ID: {model.Id}\n" +
                $"模型名: {model.ModelName}\n" +
                $"路径: {model.ModelFilePath}\n" +
                "请确认训练产物仍在 %AppData%\\Sydario\\models\\ 下，或重新训练。",
                model.ModelFilePath);
        }

        var registered = await _inferenceEngine
            .RegisterModelAsync(model.Id, model.ModelFilePath, model.ModelType, cancellationToken);

        // The engine reports a failed load as false, which is turned into an exception here.
        if (!registered)
        {
            throw new InvalidOperationException(
                $"模型部署失败：推理引擎无法加载该文件（格式须为 .zip / .json / .onnx，且文件未损坏）。\n" +
                $"模型ID: {model.Id}\n" +
                $"路径: {model.ModelFilePath}");
        }

        var engineInfo = await _inferenceEngine.GetModelInfoAsync(model.Id);
        // Falls back to info built from the trained-model record when the engine returns none.
        var info = engineInfo ?? new ModelInfo
        {
            Id = model.Id,
            Name = model.ModelName,
            Type = model.ModelType,
            Version = model.Version,
            Size = model.ModelSize
        };
        lock (_lockObject)
        {
            // The indexer overwrites any earlier entry, so redeploying the same id replaces its
            // path and type. Because the entry is stored before warm-up, the model already counts
            // as available while warm-up runs, and stays so if warm-up throws.
            _deployedModels[model.Id] = new DeployedModelEntry
            {
                ModelInfo = info,
                FilePath = model.ModelFilePath,
                ModelType = model.ModelType
            };
        }

        await _inferenceEngine.WarmupModelAsync(model.Id, cancellationToken);

        _logger.LogInformation(
            "模型部署成功: 模型ID={ModelId}, 路径={Path}",
            model.Id,
            model.ModelFilePath);
    }

    /// <summary>
    /// 取消模型部署
    /// </summary>
    public async Task<bool> UndeployModelAsync(
        string modelId,
        CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            // The local entry is removed whatever the engine returns; the return value reflects
            // only the engine's unregister.
            _deployedModels.Remove(modelId);
        }

        return await _inferenceEngine.UnregisterModelAsync(modelId, cancellationToken);
    }

    private sealed class DeployedModelEntry
    {
        public ModelInfo ModelInfo { get; set; } = new();
        public string FilePath { get; set; } = string.Empty;
        public ModelType ModelType { get; set; }
    }

    private void EnrichRequestContext(InferenceRequest request)
    {
        lock (_lockObject)
        {
            if (!_deployedModels.TryGetValue(request.ModelId, out var entry))
            {
                return;
            }

            // TryAdd leaves any value the caller already set, so a request can supply its own
            // model_type, model_file_path or output_format.
            request.Context.TryAdd("model_type", entry.ModelType.ToString());
            request.Context.TryAdd("model_file_path", entry.FilePath);

            // The four routing model types get routing_json, sentiment analysis gets sentiment,
            // and every other type gets classification.
            if (IsRoutingModel(entry.ModelType))
            {
                request.Context.TryAdd("output_format", "routing_json");
            }
            else if (entry.ModelType == ModelType.SentimentAnalysis)
            {
                request.Context.TryAdd("output_format", "sentiment");
            }
            else
            {
                request.Context.TryAdd("output_format", "classification");
            }
        }
    }

    private static bool IsRoutingModel(ModelType modelType)
    {
        return modelType is ModelType.ToolRoutingHeuristic
            or ModelType.ToolRoutingClassifier
            or ModelType.ReflexRoutingClassifier
            or ModelType.TransformerRouting;
    }
}
