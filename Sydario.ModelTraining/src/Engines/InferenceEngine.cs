/*
 * Serves text inference from an in-memory registry of models, keyed by a string the caller
 * chooses. RegisterModelAsync picks a loader by file extension: a stats JSON file is only
 * recorded, a .zip gets an MlNetZipPredictor, and an .onnx gets an ONNX Runtime InferenceSession.
 * InferAsync first checks a concurrency counter and registry membership. It then hands the request
 * to ExecuteInferenceInternal, which tries the entry's predictor, session or stats file, and
 * otherwise falls back to files on disk, hash embeddings or fixed dictionaries. Every answer is a
 * JSON string whose keys depend on the model type (routing, sentiment or classification).
 * UnloadModelAsync and Dispose release the sessions and predictors the registry holds.
 */
using Sydario.ModelTraining.API;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// 推理引擎实现
/// </summary>
public class InferenceEngine : IInferenceEngine
{
    /// <summary>
    /// Required; the constructor throws ArgumentNullException when it is null.
    /// </summary>
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Optional. When no monitor is supplied, GetEngineInfoAsync reports zero GPU memory and
    /// utilization.
    /// </summary>
    private readonly IGpuResourceMonitor? _gpuMonitor;
    /// <summary>
    /// 模型注册表 - 保存模型路径和预加载的 ONNX 会话
    /// </summary>
    private readonly ConcurrentDictionary<string, RegisteredModel> _registry;

    /// <summary>
    /// 当前并发推理数量
    /// </summary>
    private int _currentConcurrentInferences;

    /// <summary>
    /// 最大并发推理数量
    /// </summary>
    private const int MaxConcurrentInferences = 10;

    /// <summary>
    /// 释放标志
    /// </summary>
    private bool _disposed;

    // CPU 使用率采样：基于进程累计 CPU 时间差 / 挂钟时间差，除以核心数得到 0-100% 的近似值
    private DateTime _lastCpuSampleTime = DateTime.MinValue;
    /// <summary>
    /// Only GetCurrentCpuUsage reads or writes these two fields. DateTime.MinValue means no sample
    /// has been taken yet, so the first call only records a baseline and returns 0.
    /// </summary>
    private TimeSpan _lastTotalProcessorTime = TimeSpan.Zero;

    public InferenceEngine(
        IWslContainerdLogger logger,
        IGpuResourceMonitor? gpuMonitor = null)
    {
        // The logger is used on every path, including the catch blocks that turn exceptions into
        // failed results, so it cannot be optional.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _gpuMonitor = gpuMonitor;
        // The registry starts empty. Entries are added only by RegisterModelAsync and removed by
        // UnloadModelAsync or Dispose.
        _registry = new ConcurrentDictionary<string, RegisteredModel>();
    }

    /// <summary>
    /// 执行推理请求
    /// </summary>
    public Task<InferenceResult> InferAsync(
        InferenceRequest request,
        CancellationToken cancellationToken = default)
    {
        // Any exception thrown below becomes a failed InferenceResult carrying the exception
        // message, so callers always get a completed task and never a faulted one.
        try
        {
            _logger.LogInformation("开始执行推理: 模型ID={ModelId}, 请求ID={RequestId}",
                request.ModelId, request.RequestId);

            // 检查并发限制
            if (_currentConcurrentInferences >= MaxConcurrentInferences)
            {
                _logger.LogWarning("推理请求被拒绝，已达到最大并发数: 当前={Current}, 最大={Max}",
                    _currentConcurrentInferences, MaxConcurrentInferences);

                // Rejection is returned as an unsuccessful result, not an exception, and the
                // counter is left untouched on this path.
                return Task.FromResult(new InferenceResult
                {
                    RequestId = request.RequestId,
                    Success = false,
                    ErrorMessage = "推理服务繁忙，请稍后重试"
                });
            }

            // 检查模型是否已加载
            if (!_registry.ContainsKey(request.ModelId))
            {
                _logger.LogWarning("模型未加载: 模型ID={ModelId}", request.ModelId);

                // Membership is checked here, so the unregistered-model fallbacks inside
                // ExecuteInferenceInternal are reached from InferAsync only if the entry is
                // removed between this check and the lookup inside.
                return Task.FromResult(new InferenceResult
                {
                    RequestId = request.RequestId,
                    Success = false,
                    ErrorMessage = "模型未加载"
                });
            }

            // 增加并发计数
            Interlocked.Increment(ref _currentConcurrentInferences);

            // The increment above and the decrement in finally form a pair, so the counter returns
            // to its earlier value even when ExecuteInferenceInternal throws.
            try
            {
                // Runs synchronously on the calling thread. The Task returned below is already
                // completed when InferAsync returns.
                var result = ExecuteInferenceInternal(request, cancellationToken);

                _logger.LogInformation("推理完成: 请求ID={RequestId}, 耗时={ElapsedMs}ms",
                    request.RequestId, result.ProcessingTime.TotalMilliseconds);

                return Task.FromResult(result);
            }
            finally
            {
                // 减少并发计数
                Interlocked.Decrement(ref _currentConcurrentInferences);
            }
        }
        catch (Exception ex)
        {
            // The log entry and the failed result both carry the request id, so a caller can match
            // this failure to its request.
            _logger.LogError(ex, "推理执行失败: 请求ID={RequestId}", request.RequestId);

            return Task.FromResult(new InferenceResult
            {
                RequestId = request.RequestId,
                Success = false,
                ErrorMessage = ex.Message
            });
        }
    }

    /// <summary>
    /// 批量执行推理
    /// </summary>
    public Task<InferenceResult[]> BatchInferAsync(
        InferenceRequest[] requests,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始执行批量推理: 请求数量={RequestCount}", requests.Length);

            // Each InferAsync call finishes synchronously. As WhenAll enumerates this Select, the
            // requests therefore run one after another, and a single batch raises the concurrency
            // counter by at most one at a time.
            var tasks = requests.Select(request => InferAsync(request, cancellationToken));
            // WhenAll keeps input order, so results[i] belongs to requests[i]. Because every task
            // is already complete, reading Result here does not wait.
            var results = Task.WhenAll(tasks).Result;

            return Task.FromResult(results);
        }
        catch (Exception ex)
        {
            // InferAsync converts its own exceptions into failed results, so this handler covers
            // only failures outside those calls. It gives every request the same error message.
            _logger.LogError(ex, "批量推理执行失败: 请求数量={RequestCount}", requests.Length);

            // 如果整个批量操作失败，为每个请求返回失败结果
            return Task.FromResult(requests.Select(request => new InferenceResult
            {
                RequestId = request.RequestId,
                Success = false,
                ErrorMessage = ex.Message
            }).ToArray());
        }
    }

    /// <summary>
    /// 加载模型 - 预加载 ONNX/ML.NET ZIP 会话到内存，加速后续推理
    /// </summary>
    public Task<bool> LoadModelAsync(string modelPath, CancellationToken cancellationToken = default)
    {
        // The path is also the registry key, and InferModelTypeFromPath guesses the type from
        // substrings. For example, "models/sentiment_v2.zip" is registered as SentimentAnalysis
        // under that full string.
        return RegisterModelAsync(modelPath, modelPath, InferModelTypeFromPath(modelPath), cancellationToken);
    }

    /// <summary>
    /// Returns true when the key already exists or the model is registered, and false for a missing
    /// file or an unsupported extension. Load failures are logged and rethrown, unlike
    /// UnloadModelAsync, which reports failure as false.
    /// </summary>
    public Task<bool> RegisterModelAsync(
        string modelKey,
        string modelFilePath,
        Sydario.ModelTraining.API.ModelType modelType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("注册模型: 键={ModelKey}, 路径={ModelPath}, 类型={ModelType}",
                modelKey, modelFilePath, modelType);

            // An existing key takes precedence: the new path and type are ignored and no file
            // check is made. To point a key at a different file, call UnloadModelAsync first.
            if (_registry.ContainsKey(modelKey))
            {
                _logger.LogInformation("模型已注册: 键={ModelKey}", modelKey);
                return Task.FromResult(true);
            }

            if (!File.Exists(modelFilePath))
            {
                _logger.LogWarning("模型文件不存在: {ModelPath}", modelFilePath);
                return Task.FromResult(false);
            }

            // IsStatsModelPath is evaluated before the extension branches. Any .json path other
            // than *_metadata.json takes the stats branch, while a *_metadata.json path matches
            // none of the branches and is rejected as unsupported.
            var registeredModel = new RegisteredModel
            {
                FilePath = modelFilePath,
                ModelType = modelType,
                IsStatsModel = IsStatsModelPath(modelFilePath)
            };

            if (registeredModel.IsStatsModel)
            {
                // Nothing is loaded for a stats model. TryStatsFromFile reads the file again on
                // every inference, so edits to it take effect without registering again.
                var statsInfo = new FileInfo(modelFilePath);
                registeredModel.Info = new ModelInfo
                {
                    Id = modelKey,
                    Name = Path.GetFileNameWithoutExtension(modelFilePath),
                    Type = modelType,
                    Version = "1.0.0-stats",
                    Size = statsInfo.Length,
                    InputFormat = "text",
                    OutputFormat = IsRoutingModelType(modelType) ? "routing_json" : "classification"
                };
            }
            else if (modelFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The ZIP is the only format loaded through MlNetZipPredictor. Its Predict
                    // method later receives the raw request text.
                    registeredModel.ZipPredictor = MlNetZipPredictor.Load(modelFilePath);
                }
                catch (Exception zipEx)
                {
                    _logger.LogError(zipEx, "加载 ML.NET ZIP 失败: {ModelPath}", modelFilePath);
                    // The wrapper adds the path to the message and keeps zipEx as the inner
                    // exception. The outer catch then logs a second time and rethrows this
                    // exception to the caller.
                    throw new InvalidOperationException(
                        "无法加载 ML.NET 模型 ZIP：" + zipEx.Message + "\n路径: " + modelFilePath,
                        zipEx);
                }

                registeredModel.Info = new ModelInfo
                {
                    Id = modelKey,
                    Name = Path.GetFileNameWithoutExtension(modelFilePath),
                    Type = modelType,
                    Version = "2.0.0-mlnet",
                    Size = new FileInfo(modelFilePath).Length,
                    InputFormat = "text",
                    OutputFormat = IsRoutingModelType(modelType) ? "routing_json" : "classification"
                };
            }
            else if (modelFilePath.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase))
            {
                // A zero-byte ONNX file is rejected before ONNX Runtime is asked to open it. The
                // outer catch rethrows this exception rather than returning false.
                if (new FileInfo(modelFilePath).Length <= 0)
                {
                    throw new InvalidOperationException(
                        "ONNX 文件为空（0 字节），无法部署。请改用同目录的 .zip 主产物。\n路径: " + modelFilePath);
                }

                // Default SessionOptions are used, so ONNX Runtime runs with its default CPU
                // execution provider and graph optimization settings.
                var sessionOptions = new SessionOptions();
                registeredModel.Session = new InferenceSession(modelFilePath, sessionOptions);

                // 读取输入输出元数据
                var inputMeta = registeredModel.Session.InputMetadata;
                var outputMeta = registeredModel.Session.OutputMetadata;

                // Describes each input as name:CLR type name. For example, inputs "text" (string)
                // and "mask" (float) give "text:String | mask:Single". A model with no inputs
                // reports "text".
                var inputFormat = inputMeta.Keys.Any()
                    ? string.Join(" | ", inputMeta.Select(kv => $"{kv.Key}:{kv.Value.ElementType.Name}"))
                    : "text";

                // Built the same way as the input description. With no declared outputs it falls
                // back to "classification".
                var outputFormat = outputMeta.Keys.Any()
                    ? string.Join(" | ", outputMeta.Select(kv => $"{kv.Key}:{kv.Value.ElementType.Name}"))
                    : "classification";

                registeredModel.Info = new ModelInfo
                {
                    Id = modelKey,
                    Name = Path.GetFileNameWithoutExtension(modelFilePath),
                    Type = modelType,
                    Version = "2.0.0-onnx",
                    Size = new FileInfo(modelFilePath).Length,
                    InputFormat = inputFormat,
                    OutputFormat = outputFormat
                };
            }
            else
            {
                _logger.LogWarning("不支持的模型格式: {ModelPath}", modelFilePath);
                return Task.FromResult(false);
            }

            // The entry becomes visible to inference only here, after its predictor or session has
            // been fully built.
            _registry[modelKey] = registeredModel;
            _logger.LogInformation("模型注册成功: 键={ModelKey}, ZIP={IsZip}, ONNX={IsOnnx}",
                modelKey, registeredModel.ZipPredictor != null, registeredModel.Session != null);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "模型注册失败: 键={ModelKey}, 路径={ModelPath}", modelKey, modelFilePath);
            // The exception is rethrown, so RegisterModelAsync fails its caller for load errors,
            // while a missing file or an unknown extension returns false.
            throw;
        }
    }

    public Task<bool> UnregisterModelAsync(string modelKey, CancellationToken cancellationToken = default)
    {
        // Same operation under the name that pairs with RegisterModelAsync.
        return UnloadModelAsync(modelKey, cancellationToken);
    }

    /// <summary>
    /// 卸载模型 - 释放 ONNX 会话并从注册表移除
    /// </summary>
    public Task<bool> UnloadModelAsync(string modelKey, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始卸载模型: 键={ModelKey}", modelKey);

            // A key that is not registered is not treated as an error: the method still logs
            // success and returns true.
            if (_registry.TryRemove(modelKey, out var registered))
            {
                // Resources are disposed only after the entry has left the registry, so later
                // lookups cannot find a disposed session or predictor.
                registered.Session?.Dispose();
                registered.ZipPredictor?.Dispose();
            }

            _logger.LogInformation("模型卸载成功: 键={ModelKey}", modelKey);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "模型卸载失败: 键={ModelKey}", modelKey);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// 检查模型是否已加载
    /// </summary>
    public Task<bool> IsModelLoadedAsync(string modelKey)
    {
        // Checks only the key, not whether the file still exists or whether its session still
        // works.
        return Task.FromResult(_registry.ContainsKey(modelKey));
    }

    /// <summary>
    /// 获取已加载的模型列表
    /// </summary>
    public Task<string[]> GetLoadedModelsAsync()
    {
        // Copies the keys into a new array, so later registrations do not change the array
        // returned.
        return Task.FromResult(_registry.Keys.ToArray());
    }

    /// <summary>
    /// 获取模型信息
    /// </summary>
    public Task<Sydario.ModelTraining.API.ModelInfo> GetModelInfoAsync(string modelKey)
    {
        _registry.TryGetValue(modelKey, out var registered);
        // For an unknown key the task's result is null; the ! only suppresses the nullable
        // warning.
        return Task.FromResult<Sydario.ModelTraining.API.ModelInfo>(registered?.Info!);
    }

    /// <summary>
    /// 预热模型 - 执行一次推理以触发 JIT 和缓存预热
    /// </summary>
    public Task<bool> WarmupModelAsync(string modelPath, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始预热模型: 路径={ModelPath}", modelPath);

            // The parameter is treated as a registry key. It matches only if the model was
            // registered under that exact string, as LoadModelAsync does with the path.
            if (!_registry.ContainsKey(modelPath))
            {
                _logger.LogWarning("模型未加载，无法预热: 键={ModelKey}", modelPath);
                return Task.FromResult(false);
            }

            // 使用最小输入执行一次真实推理，触发 JIT 编译和模型图优化
            var warmupRequest = new InferenceRequest
            {
                RequestId = Guid.NewGuid().ToString(),
                ModelId = modelPath,
                Input = string.Empty,
                Parameters = new InferenceParameters()
            };

            // With isWarmup true, the ONNX output stays raw, and the embedding fallback, the
            // routing rejection and the failed-registered-model result are all skipped. An
            // empty-input run can therefore fall through to the file and fixed fallbacks. Only its
            // timing is used.
            var result = ExecuteInferenceInternal(warmupRequest, cancellationToken, isWarmup: true);

            _logger.LogInformation("模型预热完成: 路径={ModelPath}, 预热耗时={ElapsedMs}ms",
                modelPath, result.ProcessingTime.TotalMilliseconds);

            // Returns true whenever no exception escapes, even if the warmup result has Success
            // false, for example after cancellation.
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "模型预热失败: 路径={ModelPath}", modelPath);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// 获取引擎信息
    /// </summary>
    public Task<InferenceEngineInfo> GetEngineInfoAsync()
    {
        // 获取真实的GPU使用情况
        int gpuMemoryUsageMB = 0;
        int gpuUtilizationPercent = 0;
        // With no monitor, ?. yields null; != true treats null and false alike, so both cases
        // enter the reset branch.
        if (_gpuMonitor?.TryGetGpuUsage(out gpuMemoryUsageMB, out gpuUtilizationPercent) != true)
        {
            // 如果无法获取GPU信息，设置为0
            gpuMemoryUsageMB = 0;
            // A failed TryGetGpuUsage may still have assigned its out parameters, so both values
            // are zeroed again.
            gpuUtilizationPercent = 0;
        }

        // Name, version, description and supported formats are constants.
        // CurrentConcurrentInferences is a plain read of the counter at this moment. Calling
        // GetCurrentCpuUsage here also advances its sample baseline.
        var engineInfo = new InferenceEngineInfo
        {
            Name = "Sydario Inference Engine",
            Version = "1.0.0",
            Description = "Evolux智能路由系统的推理引擎，支持ONNX/ML.NET/嵌入向量推理",
            SupportedModelFormats = new[] { "ONNX", "ML.NET", "JSON-stats", "Embedding" },
            SupportedDataTypes = new[] { "float32", "int64", "string" },
            CurrentResourceUsage = new ResourceUsage
            {
                MemoryUsageMB = GetCurrentMemoryUsage(),
                CpuUsagePercent = GetCurrentCpuUsage(),
                GpuMemoryUsageMB = gpuMemoryUsageMB,
                GpuUtilizationPercent = gpuUtilizationPercent,
                LastUpdated = DateTime.UtcNow
            },
            MaxConcurrentInferences = MaxConcurrentInferences,
            CurrentConcurrentInferences = _currentConcurrentInferences
        };

        return Task.FromResult(engineInfo);
    }

    /// <summary>
    /// 内部推理执行 - 优先使用预加载的会话，否则降级到按请求创建
    /// </summary>
    private Sydario.ModelTraining.API.InferenceResult ExecuteInferenceInternal(
        Sydario.ModelTraining.API.InferenceRequest request,
        CancellationToken cancellationToken,
        bool isWarmup = false)
    {
        // Taken before the cancellation check, so ProcessingTime covers the whole call, including
        // any fallbacks that are tried.
        var startTime = DateTime.UtcNow;

        try
        {
            // Cancellation is observed only here, before any model work. The predictor, session
            // and file readers below receive no token. The resulting exception is turned into the
            // "cancelled" result at the end.
            cancellationToken.ThrowIfCancellationRequested();

            // 优先使用预加载的会话/统计模型
            if (_registry.TryGetValue(request.ModelId, out var registered))
            {
                // RegisterModelAsync gives each entry exactly one of ZipPredictor, Session or
                // IsStatsModel. In practice this chain tries that one loader, and on an exception
                // or a null result drops to the failure result at the end of this block.
                if (registered.ZipPredictor != null)
                {
                    try
                    {
                        // The predictor receives the raw request text. Its label, scores and
                        // confidence are reshaped by model type in FormatMlNetPrediction.
                        var prediction = registered.ZipPredictor.Predict(request.Input);
                        var zipResult = FormatMlNetPrediction(prediction, registered.ModelType);
                        var zipEnd = DateTime.UtcNow;
                        return new Sydario.ModelTraining.API.InferenceResult
                        {
                            RequestId = request.RequestId,
                            Success = true,
                            Output = JsonSerializer.Serialize(zipResult),
                            Confidence = prediction.Confidence,
                            ProcessingTime = zipEnd - startTime
                        };
                    }
                    catch (Exception zipEx)
                    {
                        // The exception is swallowed and logged only as a warning, so execution
                        // continues to the next checks instead of failing the request here.
                        _logger.LogWarning("ZIP 模型推理失败: 模型={ModelId}, 错误={Error}",
                            request.ModelId, zipEx.Message);
                    }
                }

                if (registered.Session != null)
                {
                    try
                    {
                        // RunOnnxInference places the request text only into string-typed inputs
                        // and zero-fills the rest. The output is a JSON object mapping each output
                        // name to a flat array.
                        var onnxResult = RunOnnxInference(registered.Session, request, startTime, isWarmup);
                        // Warmup keeps the raw output. An empty Output also skips reshaping.
                        if (!isWarmup && !string.IsNullOrEmpty(onnxResult.Output))
                        {
                            // Embedding handling is chosen by registered type or by request hints.
                            // For example, an ONNX model registered as CustomTask still returns a
                            // vector if the request's Context has task_type "embedding".
                            if (registered.ModelType == ModelType.TextEmbedding ||
                                IsEmbeddingInferenceRequest(request))
                            {
                                // Takes the first non-empty array output. If none is found, the
                                // result falls through to label formatting below.
                                var embedding = TryExtractEmbeddingFromOnnxOutput(onnxResult.Output);
                                if (embedding != null)
                                {
                                    onnxResult.Output = JsonSerializer.Serialize(embedding);
                                    onnxResult.Confidence = 1f;
                                    return onnxResult;
                                }
                            }

                            // The raw JSON is read back into JsonElements so FormatOnnxOutput can
                            // look up named outputs such as PredictedLabel and Score.
                            var rawOutput = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(onnxResult.Output) ?? new Dictionary<string, JsonElement>();
                            var formatted = FormatOnnxOutput(rawOutput, registered.ModelType);
                            onnxResult.Output = JsonSerializer.Serialize(formatted);
                            // FormatOnnxOutput always sets "confidence" (the highest score, or
                            // 0.85 when there are no scores). Convert.ToSingle unboxes that float
                            // into the result's Confidence.
                            onnxResult.Confidence = formatted.TryGetValue("confidence", out var conf) ? Convert.ToSingle(conf) : 0.9f;
                        }

                        return onnxResult;
                    }
                    catch (Exception onnxEx)
                    {
                        // Logged as a warning. For an ONNX entry IsStatsModel is false, so the
                        // request ends at the failure result below.
                        _logger.LogWarning("ONNX 推理失败，回退到统计模型: 模型={ModelId}, 错误={Error}",
                            request.ModelId, onnxEx.Message);
                    }
                }

                if (registered.IsStatsModel)
                {
                    // Reads the stats file again on each call. Returns null if the file is gone,
                    // cannot be parsed, or has no labelCounts.
                    var statsResult = TryStatsFromFile(registered.FilePath, request, registered.ModelType);
                    if (statsResult != null)
                    {
                        // ReadRoutingStats and ReadLabelStats always include "confidence", so the
                        // value inside the output becomes the result's Confidence.
                        var statsEnd = DateTime.UtcNow;
                        return new Sydario.ModelTraining.API.InferenceResult
                        {
                            RequestId = request.RequestId,
                            Success = true,
                            Output = JsonSerializer.Serialize(statsResult),
                            Confidence = statsResult.TryGetValue("confidence", out var conf)
                                ? Convert.ToSingle(conf)
                                : 0.5f,
                            ProcessingTime = statsEnd - startTime
                        };
                    }
                }

                // A registered model that produced nothing returns this failure. Warmup skips it
                // and continues into the unregistered fallbacks below.
                if (!isWarmup)
                {
                    var failedEnd = DateTime.UtcNow;
                    _logger.LogWarning("已注册模型推理失败: 模型ID={ModelId}", request.ModelId);
                    return new Sydario.ModelTraining.API.InferenceResult
                    {
                        RequestId = request.RequestId,
                        Success = false,
                        ErrorMessage = "已部署模型推理失败",
                        ProcessingTime = failedEnd - startTime
                    };
                }
            }

            // 兜底：注册失败或模型未注册时，仍可从磁盘读取（与先前语义尽量一致）
            if (!isWarmup && IsEmbeddingInferenceRequest(request))
            {
                // An embedding request with no usable registered model gets a hash-based vector of
                // TextHashEmbedding's default size. It is tagged source "hash_fallback" so callers
                // can tell it apart from an ONNX embedding.
                var vector = Sydario.ModelTraining.Services.TextHashEmbedding.Compute(request.Input, Sydario.ModelTraining.Services.TextHashEmbedding.DefaultDimensions);
                var embEnd = DateTime.UtcNow;
                return new Sydario.ModelTraining.API.InferenceResult
                {
                    RequestId = request.RequestId,
                    Success = true,
                    Output = JsonSerializer.Serialize(new Dictionary<string, object>
                    {
                        ["embedding"] = vector,
                        ["dimensions"] = vector.Length,
                        ["source"] = "hash_fallback"
                    }),
                    Confidence = 1f,
                    ProcessingTime = embEnd - startTime
                };
            }

            // Requests that IsRoutingInferenceRequest recognizes as routing fail here instead of
            // reaching the stats and fixed fallbacks below, except during warmup.
            if (!isWarmup && IsRoutingInferenceRequest(request))
            {
                var failedEnd = DateTime.UtcNow;
                _logger.LogWarning("路由模型未注册或推理失败，拒绝模拟结果: 模型ID={ModelId}", request.ModelId);
                return new Sydario.ModelTraining.API.InferenceResult
                {
                    RequestId = request.RequestId,
                    Success = false,
                    ErrorMessage = "路由模型未部署或推理失败",
                    ProcessingTime = failedEnd - startTime
                };
            }

            // Tried in order until one returns non-null. For example, a ModelId "abc" with no
            // matching files under ModelsRoot/abc falls through every file reader to
            // GenerateMockInferenceResult.
            var result = TryRouteFromStatsFile(request)
                         ?? TryLabelStatsFile(request, isSentiment: IsSentimentModel(request))
                         ?? TryLabelStatsFile(request, isSentiment: false)
                         ?? GenerateMockInferenceResult(request);

            var endTime = DateTime.UtcNow;

            // On this path Confidence is 0.95 regardless of the "confidence" value inside the
            // serialized output.
            return new Sydario.ModelTraining.API.InferenceResult
            {
                RequestId = request.RequestId,
                Success = true,
                Output = JsonSerializer.Serialize(result),
                Confidence = 0.95f,
                ProcessingTime = endTime - startTime
            };
        }
        catch (OperationCanceledException)
        {
            // Only an OperationCanceledException is caught here. Other exceptions propagate to
            // InferAsync or WarmupModelAsync, which handle them.
            var cancelEnd = DateTime.UtcNow;
            return new Sydario.ModelTraining.API.InferenceResult
            {
                RequestId = request.RequestId,
                Success = false,
                ErrorMessage = "推理被取消",
                ProcessingTime = cancelEnd - startTime
            };
        }
    }

    /// <summary>
    /// 生成模拟推理结果
    /// </summary>
    private Dictionary<string, object> GenerateMockInferenceResult(Sydario.ModelTraining.API.InferenceRequest request)
    {
        // 根据模型ID生成不同的模拟结果
        if (request.ModelId.Contains("routing") || request.ModelId.Contains("tool_selection") || request.ModelId.Contains("intent") || (request.Context.ContainsKey("model_type") && request.Context["model_type"]?.ToString()?.Contains("routing") == true) || (request.Context.ContainsKey("model_type") && request.Context["model_type"]?.ToString()?.Contains("tool") == true))
        {
            // 路由模型
            return new Dictionary<string, object>
            {
                ["next_action"] = "tool_call",
                ["tool_calls"] = new[]
                {
                    new Dictionary<string, object>
                    {
                        // The routing branch returns one memory_retrieval tool call that echoes
                        // the input as its query. All other branches return constant values.
                        // Matching in this method is case-sensitive, unlike
                        // IsRoutingInferenceRequest.
                        ["tool_name"] = "memory_retrieval",
                        ["parameters"] = new Dictionary<string, object>
                        {
                            ["query"] = request.Input,
                            ["max_count"] = 5
                        }
                    }
                },
                ["confidence"] = 0.87f,
                ["reasoning"] = "用户输入需要检索记忆上下文"
            };
        }
        else if (request.ModelId.Contains("sentiment"))
        {
            // 情感分析模型
            return new Dictionary<string, object>
            {
                ["sentiment"] = "positive",
                ["confidence"] = 0.92f,
                ["scores"] = new float[] { 0.08f, 0.92f }
            };
        }
        else if (request.ModelId.Contains("classification"))
        {
            // 分类模型
            return new Dictionary<string, object>
            {
                ["predicted_class"] = "category_1",
                ["confidence"] = 0.88f,
                ["class_scores"] = new float[] { 0.88f, 0.07f, 0.05f }
            };
        }
        else
        {
            // 通用结果
            return new Dictionary<string, object>
            {
                ["result"] = "processed",
                ["confidence"] = 0.85f,
                ["features"] = new float[] { 0.1f, 0.2f, 0.3f, 0.4f }
            };
        }
    }

    /// <summary>
    /// Ignores case. For example, "model.JSON" is a stats path, while "model_metadata.json" is not.
    /// </summary>
    private static bool IsStatsModelPath(string path)
    {
        return path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) &&
               !path.EndsWith("_metadata.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These three types get routing-shaped output (next_action) and the routing_json output
    /// format. Every other type gets sentiment or classification keys.
    /// </summary>
    private static bool IsRoutingModelType(Sydario.ModelTraining.API.ModelType modelType)
    {
        return modelType is Sydario.ModelTraining.API.ModelType.ToolSelection
            or Sydario.ModelTraining.API.ModelType.IntentRecognition
            or Sydario.ModelTraining.API.ModelType.UserProfiling;
    }

    /// <summary>
    /// Case-insensitive substring tests: first on ModelId, then on Context["model_type"]. For
    /// example, ModelId "Intent_v1" matches, and so does any id whose model_type is
    /// "tool_selection".
    /// </summary>
    private static bool IsRoutingInferenceRequest(Sydario.ModelTraining.API.InferenceRequest request)
    {
        if (request.ModelId.Contains("routing", StringComparison.OrdinalIgnoreCase) ||
            request.ModelId.Contains("tool_selection", StringComparison.OrdinalIgnoreCase) ||
            request.ModelId.Contains("intent", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (request.Context.TryGetValue("model_type", out var mt))
        {
            var mtStr = mt?.ToString() ?? string.Empty;
            if (mtStr.Contains("routing", StringComparison.OrdinalIgnoreCase) ||
                mtStr.Contains("tool", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True if "embedding" appears, ignoring case, in ModelId, in Context["task_type"] or in
    /// Context["model_type"]. A null context value counts as an empty string.
    /// </summary>
    private static bool IsEmbeddingInferenceRequest(Sydario.ModelTraining.API.InferenceRequest request)
    {
        if (request.ModelId.Contains("embedding", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (request.Context.TryGetValue("task_type", out var taskType) &&
            (taskType?.ToString() ?? string.Empty).Contains("embedding", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (request.Context.TryGetValue("model_type", out var mt) &&
            (mt?.ToString() ?? string.Empty).Contains("embedding", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Properties are scanned in document order, and the first non-empty array wins. For example,
    /// {"sentence_embedding":[0.1,0.2]} gives dimensions 2 and output_name "sentence_embedding".
    /// Non-numeric elements become 0f.
    /// </summary>
    private static Dictionary<string, object>? TryExtractEmbeddingFromOnnxOutput(string onnxJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(onnxJson);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var floats = prop.Value.EnumerateArray()
                    .Select(v => v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f)
                    .ToArray();
                if (floats.Length > 0)
                {
                    return new Dictionary<string, object>
                    {
                        ["embedding"] = floats,
                        ["dimensions"] = floats.Length,
                        ["source"] = "onnx",
                        ["output_name"] = prop.Name
                    };
                }
            }
        }
        catch
        {
            // 忽略解析异常，由上层回退
        }

        return null;
    }

    /// <summary>
    /// The order of checks decides overlaps: "routing_embedding.zip" is typed as TextEmbedding
    /// because "embedding" is tested first. A path with none of the four words becomes CustomTask.
    /// </summary>
    private static Sydario.ModelTraining.API.ModelType InferModelTypeFromPath(string path)
    {
        if (path.Contains("embedding", StringComparison.OrdinalIgnoreCase))
        {
            return Sydario.ModelTraining.API.ModelType.TextEmbedding;
        }

        if (path.Contains("routing", StringComparison.OrdinalIgnoreCase))
        {
            return Sydario.ModelTraining.API.ModelType.ToolSelection;
        }

        if (path.Contains("sentiment", StringComparison.OrdinalIgnoreCase))
        {
            return Sydario.ModelTraining.API.ModelType.SentimentAnalysis;
        }

        if (path.Contains("classification", StringComparison.OrdinalIgnoreCase))
        {
            return Sydario.ModelTraining.API.ModelType.TextClassification;
        }

        return Sydario.ModelTraining.API.ModelType.CustomTask;
    }

    /// <summary>
    /// Same three output shapes as FormatOnnxOutput, using the label, confidence and scores
    /// computed by the ZIP predictor. The routing shape omits scores.
    /// </summary>
    private Dictionary<string, object> FormatMlNetPrediction(MlNetPredictionResult prediction, Sydario.ModelTraining.API.ModelType modelType)
    {
        if (IsRoutingModelType(modelType))
        {
            return new Dictionary<string, object>
            {
                ["next_action"] = prediction.PredictedLabel,
                ["confidence"] = prediction.Confidence,
                ["reasoning"] = "基于 ML.NET ZIP 文本分类模型推理"
            };
        }

        if (modelType == Sydario.ModelTraining.API.ModelType.SentimentAnalysis)
        {
            return new Dictionary<string, object>
            {
                ["sentiment"] = prediction.PredictedLabel,
                ["confidence"] = prediction.Confidence,
                ["scores"] = prediction.Scores,
                ["reasoning"] = "基于 ML.NET ZIP 情感分析模型推理"
            };
        }

        return new Dictionary<string, object>
        {
            ["predicted_class"] = prediction.PredictedLabel,
            ["confidence"] = prediction.Confidence,
            ["class_scores"] = prediction.Scores,
            ["reasoning"] = "基于 ML.NET ZIP 文本分类模型推理"
        };
    }

    /// <summary>
    /// Looks up the label under PredictedLabel, then predicted_label, otherwise "unknown". Scores
    /// are read from Score or score, otherwise an empty array.
    /// </summary>
    private Dictionary<string, object> FormatOnnxOutput(Dictionary<string, JsonElement> raw, Sydario.ModelTraining.API.ModelType modelType)
    {
        var predictedLabel = GetStringOutput(raw, "PredictedLabel")
            ?? GetStringOutput(raw, "predicted_label")
            ?? "unknown";

        var scores = GetFloatArrayOutput(raw, "Score")
            ?? GetFloatArrayOutput(raw, "score")
            ?? Array.Empty<float>();
        // For example, Score [0.1, 0.7, 0.2] gives confidence 0.7. With no score output,
        // confidence is 0.85.
        var confidence = scores.Length > 0 ? scores.Max() : 0.85f;

        if (IsRoutingModelType(modelType))
        {
            return new Dictionary<string, object>
            {
                ["next_action"] = predictedLabel,
                ["confidence"] = confidence,
                ["reasoning"] = "基于 ML.NET ONNX 文本分类模型推理"
            };
        }

        if (modelType == Sydario.ModelTraining.API.ModelType.SentimentAnalysis)
        {
            return new Dictionary<string, object>
            {
                ["sentiment"] = predictedLabel,
                ["confidence"] = confidence,
                ["scores"] = scores,
                ["reasoning"] = "基于 ML.NET ONNX 情感分析模型推理"
            };
        }

        return new Dictionary<string, object>
        {
            ["predicted_class"] = predictedLabel,
            ["confidence"] = confidence,
            ["class_scores"] = scores,
            ["reasoning"] = "基于 ML.NET ONNX 文本分类模型推理"
        };
    }

    /// <summary>
    /// A string element returns its value. Any other kind returns its raw JSON text. A missing key
    /// returns null, so the caller can try the next key name.
    /// </summary>
    private static string? GetStringOutput(Dictionary<string, JsonElement> raw, string key)
    {
        if (!raw.TryGetValue(key, out var elem))
        {
            return null;
        }

        return elem.ValueKind == JsonValueKind.String ? elem.GetString() : elem.ToString();
    }

    /// <summary>
    /// Only JSON arrays are accepted. Numbers are read as float and other elements become 0f. A
    /// missing key or a non-array value returns null.
    /// </summary>
    private static float[]? GetFloatArrayOutput(Dictionary<string, JsonElement> raw, string key)
    {
        if (!raw.TryGetValue(key, out var elem))
        {
            return null;
        }

        if (elem.ValueKind == JsonValueKind.Array)
        {
            return elem.EnumerateArray()
                .Select(v => v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f)
                .ToArray();
        }

        return null;
    }

    /// <summary>
    /// Routing types go to ReadRoutingStats, which also matches the input text. All other types go
    /// to ReadLabelStats, where SentimentAnalysis selects the "sentiment" key and any other type
    /// uses "predicted_class".
    /// </summary>
    private Dictionary<string, object>? TryStatsFromFile(string modelPath, Sydario.ModelTraining.API.InferenceRequest request, Sydario.ModelTraining.API.ModelType modelType)
    {
        if (!File.Exists(modelPath))
        {
            return null;
        }

        if (IsRoutingModelType(modelType))
        {
            return ReadRoutingStats(modelPath, request.Input);
        }

        return ReadLabelStats(modelPath, isSentiment: modelType == Sydario.ModelTraining.API.ModelType.SentimentAnalysis);
    }

    /// <summary>
    /// Loads a negative-input store and a label-exemplar index, both from the model path. A blocked
    /// input skips exemplar matching and takes the majority label. An exemplar match overrides the
    /// majority label.
    /// </summary>
    private Dictionary<string, object>? ReadRoutingStats(string modelPath, string userInput)
    {
        try
        {
            // 优先检查负样本
            var negativeInputs = Sydario.ModelTraining.Services.RoutingNegativeInputStore.LoadFromModelPath(modelPath);
            string? inputMatchedLabel = null;
            if (!Sydario.ModelTraining.Services.RoutingNegativeInputStore.IsBlocked(userInput, negativeInputs))
            {
                var inputLabelIndex = Sydario.ModelTraining.Services.RoutingLabelExemplarStore.LoadInputLabelIndexFromModelPath(modelPath);
                inputMatchedLabel = Sydario.ModelTraining.Services.RoutingLabelExemplarStore.MatchInputLabel(userInput, inputLabelIndex);
            }

            // Read on every call, after the two stores have been loaded.
            var json = File.ReadAllText(modelPath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("labelCounts", out var labelCounts))
            {
                return null;
            }

            // GetBestLabel's confidence is the file's majorLabelRatio, or 0.5 when absent. It is
            // not computed from the counts.
            var (label, majorRatio, total) = GetBestLabel(labelCounts, root);

            // 如果用户输入直接匹配训练样本，优先使用该标签
            var chosenLabel = inputMatchedLabel ?? label;
            // For example, ratio 0.6 with input matched to "search" gives next_action "search" and
            // confidence 0.85. Ratio 0.9 keeps 0.9. With no match, confidence is the ratio itself.
            var confidence = inputMatchedLabel != null
                ? Math.Max(majorRatio, 0.85f)
                : majorRatio;

            // The top labels come from the counts, so they can list a different first label than
            // next_action when an exemplar match chose it.
            var top = BuildTopLabels(labelCounts, total);
            return new Dictionary<string, object>
            {
                ["next_action"] = chosenLabel,
                ["confidence"] = confidence,
                ["reasoning"] = inputMatchedLabel != null
                    ? "基于训练样本输入匹配的路由统计推理"
                    : "基于路由统计模型推理",
                ["top_labels"] = top
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取路由统计模型失败: 路径={Path}, 错误={Error}",
                modelPath, ex.Message);
            // A null return lets ExecuteInferenceInternal move on to its failure result instead of
            // throwing.
            return null;
        }
    }

    /// <summary>
    /// Same counting and ratio as ReadRoutingStats but with no input matching, so every input gets
    /// the same answer from a given file.
    /// </summary>
    private Dictionary<string, object>? ReadLabelStats(string modelPath, bool isSentiment)
    {
        try
        {
            var json = File.ReadAllText(modelPath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("labelCounts", out var labelCounts))
            {
                return null;
            }

            var (label, confidence, total) = GetBestLabel(labelCounts, root);
            var top = BuildTopLabels(labelCounts, total);

            return isSentiment
                ? new Dictionary<string, object>
                {
                    ["sentiment"] = label,
                    ["confidence"] = confidence,
                    ["reasoning"] = "基于标签统计模型推理",
                    ["top_labels"] = top
                }
                : new Dictionary<string, object>
                {
                    ["predicted_class"] = label,
                    ["confidence"] = confidence,
                    ["reasoning"] = "基于标签统计模型推理",
                    ["top_labels"] = top
                };
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取标签统计模型失败: 路径={Path}, 错误={Error}",
                modelPath, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// For example, labelCounts {"a":3,"b":5,"c":"x"} skips c and gives ("b", ratio, 8). On a tie
    /// the first label in document order wins, because of the strict &gt;. Empty counts give
    /// ("unknown", ratio, 0). Values that are not Int32 are skipped.
    /// </summary>
    private static (string label, float confidence, int total) GetBestLabel(JsonElement labelCountsElem, JsonElement root)
    {
        string bestLabel = "unknown";
        int bestCount = 0;
        int total = 0;

        foreach (var prop in labelCountsElem.EnumerateObject())
        {
            if (prop.Value.ValueKind != JsonValueKind.Number)
            {
                continue;
            }

            if (!prop.Value.TryGetInt32(out var count))
            {
                continue;
            }

            total += count;
            if (count > bestCount)
            {
                bestCount = count;
                bestLabel = prop.Name;
            }
        }

        // The default confidence of 0.5 is replaced only by a numeric majorLabelRatio at the root.
        var confidence = 0.5f;
        if (root.TryGetProperty("majorLabelRatio", out var ratioElem) &&
            ratioElem.ValueKind == JsonValueKind.Number)
        {
            confidence = ratioElem.GetSingle();
        }

        return (bestLabel, confidence, total);
    }

    /// <summary>
    /// Checks only one candidate: ModelId itself if it is an existing file, otherwise
    /// ModelsRoot/ModelId/routing_decision.json. Counting mirrors GetBestLabel, but with a
    /// different default label.
    /// </summary>
    private Dictionary<string, object>? TryRouteFromStatsFile(Sydario.ModelTraining.API.InferenceRequest request)
    {
        try
        {
            var candidates = new List<string>();
            if (File.Exists(request.ModelId))
            {
                candidates.Add(request.ModelId);
            }
            else
            {
                var statsPath = Path.Combine(ModelTrainingPaths.ModelsRoot,
                    request.ModelId,
                    "routing_decision.json");
                candidates.Add(statsPath);
            }

            var path = candidates.FirstOrDefault(File.Exists);
            if (path == null)
            {
                return null;
            }

            // An existing file with any other name is refused, so this reader never parses a label
            // stats file.
            if (!path.EndsWith("routing_decision.json", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("labelCounts", out var labelCounts))
            {
                return null;
            }

            // With no positive integer count, next_action stays "tool_call" instead of
            // GetBestLabel's "unknown".
            string bestLabel = "tool_call";
            int bestCount = 0;
            int total = 0;

            foreach (var prop in labelCounts.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Number)
                {
                    continue;
                }

                if (!prop.Value.TryGetInt32(out var count))
                {
                    continue;
                }

                total += count;
                if (count > bestCount)
                {
                    bestCount = count;
                    bestLabel = prop.Name;
                }
            }

            var confidence = 0.5f;
            if (root.TryGetProperty("majorLabelRatio", out var ratioElem) &&
                ratioElem.ValueKind == JsonValueKind.Number)
            {
                confidence = ratioElem.GetSingle();
            }

            var top = BuildTopLabels(labelCounts, total);
            return new Dictionary<string, object>
            {
                ["next_action"] = bestLabel,
                ["confidence"] = confidence,
                ["reasoning"] = "基于路由统计模型占位推理",
                ["top_labels"] = top
            };
        }
        catch (Exception ex)
        {
            // Returning null lets the chain in ExecuteInferenceInternal try the label stats
            // readers next.
            _logger.LogWarning("读取路由统计模型失败，使用模拟结果: 模型={ModelId}, 错误={Error}",
                request.ModelId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Tries text_classification_stats.json first, then sentiment_analysis_stats.json. isSentiment
    /// changes only the output key name, not which file is read.
    /// </summary>
    private Dictionary<string, object>? TryLabelStatsFile(Sydario.ModelTraining.API.InferenceRequest request, bool isSentiment)
    {
        try
        {
            var candidates = new List<string>();
            if (File.Exists(request.ModelId))
            {
                candidates.Add(request.ModelId);
            }
            else
            {
                var baseDir = Path.Combine(ModelTrainingPaths.ModelsRoot, request.ModelId);
                candidates.Add(Path.Combine(baseDir, "text_classification_stats.json"));
                candidates.Add(Path.Combine(baseDir, "sentiment_analysis_stats.json"));
            }

            var path = candidates.FirstOrDefault(File.Exists);
            if (path == null)
            {
                return null;
            }

            // For example, an existing "/m/sentiment_analysis_v1.json" is accepted through the
            // name test, and anything ending in "_stats.json" is accepted, while "/m/foo.json"
            // returns null.
            if (!path.EndsWith("_stats.json", StringComparison.OrdinalIgnoreCase) &&
                !path.Contains("sentiment_analysis", StringComparison.OrdinalIgnoreCase) &&
                !path.Contains("text_classification", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("labelCounts", out var labelCounts))
            {
                return null;
            }

            // With no positive integer count, the label stays "label".
            string bestLabel = "label";
            int bestCount = 0;
            int total = 0;

            foreach (var prop in labelCounts.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Number)
                {
                    continue;
                }

                if (!prop.Value.TryGetInt32(out var count))
                {
                    continue;
                }

                total += count;
                if (count > bestCount)
                {
                    bestCount = count;
                    bestLabel = prop.Name;
                }
            }

            var confidence = 0.5f;
            if (root.TryGetProperty("majorLabelRatio", out var ratioElem) &&
                ratioElem.ValueKind == JsonValueKind.Number)
            {
                confidence = ratioElem.GetSingle();
            }

            var top = BuildTopLabels(labelCounts, total);

            if (isSentiment)
            {
                return new Dictionary<string, object>
                {
                    ["sentiment"] = bestLabel,
                    ["confidence"] = confidence,
                    ["reasoning"] = "基于标签统计占位推理",
                    ["top_labels"] = top
                };
            }
            else
            {
                return new Dictionary<string, object>
                {
                    ["predicted_class"] = bestLabel,
                    ["confidence"] = confidence,
                    ["reasoning"] = "基于标签统计占位推理",
                    ["top_labels"] = top
                };
            }
        }
        catch (Exception ex)
        {
            // Returning null hands over to the next reader in the chain, and finally to
            // GenerateMockInferenceResult.
            _logger.LogWarning("读取标签统计模型失败，使用模拟结果: 模型={ModelId}, 错误={Error}",
                request.ModelId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive test on ModelId, then on Context["model_type"]. The result only picks the
    /// key name used by the first TryLabelStatsFile call.
    /// </summary>
    private bool IsSentimentModel(Sydario.ModelTraining.API.InferenceRequest request)
    {
        return request.ModelId.Contains("sentiment", StringComparison.OrdinalIgnoreCase) ||
               (request.Context.TryGetValue("model_type", out var value)
                && value?.ToString()?.Contains("sentiment", StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Returns at most three labels, by count descending. For example, a:3, b:5, c:2 with total 10
    /// gives b 0.5, a 0.3, c 0.2. OrderByDescending is stable, so ties keep document order, and a
    /// total of 0 gives ratio 0.
    /// </summary>
    private List<Dictionary<string, object>> BuildTopLabels(JsonElement labelCountsElem, int total)
    {
        var items = new List<Dictionary<string, object>>();
        var labelCounts = new List<(string Label, int Count)>();
        foreach (var prop in labelCountsElem.EnumerateObject())
        {
            if (prop.Value.ValueKind != JsonValueKind.Number)
            {
                continue;
            }

            if (!prop.Value.TryGetInt32(out var count))
            {
                continue;
            }

            labelCounts.Add((prop.Name, count));
        }

        foreach (var pair in labelCounts.OrderByDescending(p => p.Count).Take(3))
        {
            float ratio = total > 0 ? (float)pair.Count / total : 0f;
            items.Add(new Dictionary<string, object>
            {
                ["label"] = pair.Label,
                ["ratio"] = ratio
            });
        }

        return items;
    }

    /// <summary>
    /// Runs the session once on inputs built from the request. Each output is converted to a plain
    /// array before the using block disposes the results. Confidence is 0 for warmup and otherwise
    /// 0.9 until the caller overwrites it.
    /// </summary>
    private InferenceResult RunOnnxInference(
        InferenceSession session,
        InferenceRequest request,
        DateTime startTime,
        bool isWarmup)
    {
        var container = BuildOnnxInputs(session, request);
        using var results = session.Run(container);

        var output = new Dictionary<string, object>();
        foreach (var result in results)
        {
            output[result.Name] = ConvertOnnxValue(result);
        }

        var endTime = DateTime.UtcNow;
        return new InferenceResult
        {
            RequestId = request.RequestId,
            Success = true,
            Output = JsonSerializer.Serialize(output),
            Confidence = isWarmup ? 0f : 0.9f,
            ProcessingTime = endTime - startTime
        };
    }

    /// <summary>
    /// Creates one tensor for every declared input. Dynamic dimensions (values of 0 or less) become
    /// 1. For example, a string input of shape [-1,1] becomes [1,1] holding the request text, and a
    /// float input of shape [-1,3] becomes [1,3] zeros.
    /// </summary>
    private List<NamedOnnxValue> BuildOnnxInputs(InferenceSession session, InferenceRequest request)
    {
        var inputs = new List<NamedOnnxValue>();
        foreach (var kvp in session.InputMetadata)
        {
            var name = kvp.Key;
            var metadata = kvp.Value;

            // Missing dimension metadata is treated as a single element, and total is the product
            // of the dimensions.
            var dims = metadata.Dimensions?.Select(d => d > 0 ? d : 1).ToArray() ?? new[] { 1 };
            var total = dims.Aggregate(1, (acc, d) => acc * d);

            if (metadata.ElementType == typeof(string))
            {
                // The text is repeated to fill the whole tensor. A null Input becomes an empty
                // string.
                var data = Enumerable.Repeat(request.Input ?? string.Empty, total).ToArray();
                var tensor = new DenseTensor<string>(data, dims);
                inputs.Add(NamedOnnxValue.CreateFromTensor(name, tensor));
            }
            else if (metadata.ElementType == typeof(float))
            {
                // Only string inputs carry the request. Numeric and boolean inputs are zero-filled
                // with the declared element type.
                var data = new float[total];
                var tensor = new DenseTensor<float>(data, dims);
                inputs.Add(NamedOnnxValue.CreateFromTensor(name, tensor));
            }
            else if (metadata.ElementType == typeof(double))
            {
                var data = new double[total];
                var tensor = new DenseTensor<double>(data, dims);
                inputs.Add(NamedOnnxValue.CreateFromTensor(name, tensor));
            }
            else if (metadata.ElementType == typeof(int))
            {
                var data = new int[total];
                var tensor = new DenseTensor<int>(data, dims);
                inputs.Add(NamedOnnxValue.CreateFromTensor(name, tensor));
            }
            else if (metadata.ElementType == typeof(long))
            {
                var data = new long[total];
                var tensor = new DenseTensor<long>(data, dims);
                inputs.Add(NamedOnnxValue.CreateFromTensor(name, tensor));
            }
            else if (metadata.ElementType == typeof(bool))
            {
                var data = new bool[total];
                var tensor = new DenseTensor<bool>(data, dims);
                inputs.Add(NamedOnnxValue.CreateFromTensor(name, tensor));
            }
            else
            {
                // Any other element type also gets a float tensor of zeros.
                var data = new float[total];
                var tensor = new DenseTensor<float>(data, dims);
                inputs.Add(NamedOnnxValue.CreateFromTensor(name, tensor));
            }
        }

        return inputs;
    }

    /// <summary>
    /// Tensors of the six listed element types become flat arrays, which serialize as JSON arrays.
    /// Other values are returned unchanged, and null becomes an empty string.
    /// </summary>
    private object ConvertOnnxValue(NamedOnnxValue value)
    {
        switch (value.Value)
        {
            case Tensor<float> floatTensor:
                return floatTensor.ToArray();
            case Tensor<double> doubleTensor:
                return doubleTensor.ToArray();
            case Tensor<int> intTensor:
                return intTensor.ToArray();
            case Tensor<long> longTensor:
                return longTensor.ToArray();
            case Tensor<bool> boolTensor:
                return boolTensor.ToArray();
            case Tensor<string> stringTensor:
                return stringTensor.ToArray();
            default:
                return value.Value ?? string.Empty;
        }
    }

    /// <summary>
    /// 获取当前进程内存使用量（MB）
    /// </summary>
    private long GetCurrentMemoryUsage()
    {
        try
        {
            var process = Process.GetCurrentProcess();
            // Integer division truncates. For example, a working set of 157,286,400 bytes gives
            // 150. Any failure reports 0.
            return process.WorkingSet64 / 1024 / 1024; // 转换为MB
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 获取当前进程CPU使用率（0-100%）
    /// </summary>
    private double GetCurrentCpuUsage()
    {
        try
        {
            var now = DateTime.UtcNow;
            var totalProcessorTime = Process.GetCurrentProcess().TotalProcessorTime;

            // The first call only records a baseline, so the first reading is always 0.
            if (_lastCpuSampleTime == DateTime.MinValue)
            {
                _lastCpuSampleTime = now;
                _lastTotalProcessorTime = totalProcessorTime;
                return 0;
            }

            var cpuMsDelta = (totalProcessorTime - _lastTotalProcessorTime).TotalMilliseconds;
            var wallMsDelta = (now - _lastCpuSampleTime).TotalMilliseconds;
            // A zero or negative wall-clock interval returns 0 without moving the baseline.
            if (wallMsDelta <= 0)
            {
                return 0;
            }

            _lastCpuSampleTime = now;
            _lastTotalProcessorTime = totalProcessorTime;

            // For example, 500 ms of CPU over 1000 ms on 2 cores gives 500 / (1000 × 2) × 100 =
            // 25%. The result is clamped to 0–100.
            return Math.Clamp(cpuMsDelta / (wallMsDelta * Environment.ProcessorCount) * 100.0, 0, 100);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // The _disposed flag makes this method run once. Later calls do nothing.
        if (!_disposed)
        {
            if (disposing)
            {
                foreach (var kvp in _registry)
                {
                    // Each entry has its own try, so a failed dispose is logged and the remaining
                    // sessions and predictors are still released.
                    try
                    {
                        kvp.Value.Session?.Dispose();
                        kvp.Value.ZipPredictor?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "卸载模型时发生错误: 键={ModelKey}", kvp.Key);
                    }
                }
                // Clearing the registry makes any later inference report "model not loaded"
                // instead of reaching disposed sessions.
                _registry.Clear();
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// One registry entry. RegisterModelAsync sets exactly one of Session, ZipPredictor or
    /// IsStatsModel, and ExecuteInferenceInternal chooses its path from whichever is set.
    /// </summary>
    private sealed class RegisteredModel
    {
        /// <summary>
        /// Kept so stats models can be read again from disk on each inference.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
        public Sydario.ModelTraining.API.ModelType ModelType { get; set; } = Sydario.ModelTraining.API.ModelType.CustomTask;
        public InferenceSession? Session { get; set; }
        public MlNetZipPredictor? ZipPredictor { get; set; }
        public bool IsStatsModel { get; set; }
        /// <summary>
        /// Starts as an empty ModelInfo and is replaced by RegisterModelAsync before the entry is
        /// added to the registry.
        /// </summary>
        public Sydario.ModelTraining.API.ModelInfo Info { get; set; } = new();
    }
}
