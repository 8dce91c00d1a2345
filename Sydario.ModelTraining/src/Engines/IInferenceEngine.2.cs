using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// 推理引擎接口
/// 负责模型的加载、注册与推理
/// </summary>
public interface IInferenceEngine
{
    /// <summary>
    /// 执行单次推理
    /// </summary>
    Task<InferenceResult> InferAsync(InferenceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量推理
    /// </summary>
    Task<InferenceResult[]> BatchInferAsync(InferenceRequest[] requests, CancellationToken cancellationToken = default);

    /// <summary>
    /// 加载模型
    /// </summary>
    Task<bool> LoadModelAsync(string modelPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// 注册模型
    /// </summary>
    Task<bool> RegisterModelAsync(string modelKey, string modelFilePath, ModelType modelType, CancellationToken cancellationToken = default);

    /// <summary>
    /// 注销模型
    /// </summary>
    Task<bool> UnregisterModelAsync(string modelKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// 卸载模型
    /// </summary>
    Task<bool> UnloadModelAsync(string modelPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查模型是否已加载
    /// </summary>
    Task<bool> IsModelLoadedAsync(string modelPath);

    /// <summary>
    /// 获取已加载的模型列表
    /// </summary>
    Task<string[]> GetLoadedModelsAsync();

    /// <summary>
    /// 获取模型信息
    /// </summary>
    Task<ModelInfo> GetModelInfoAsync(string modelPath);

    /// <summary>
    /// 预热模型
    /// </summary>
    Task<bool> WarmupModelAsync(string modelPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取引擎信息
    /// </summary>
    Task<InferenceEngineInfo> GetEngineInfoAsync();
}
