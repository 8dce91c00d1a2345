using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// 训练引擎接口
/// 负责执行训练任务
/// </summary>
public interface ITrainingEngine
{
    /// <summary>
    /// 启动训练
    /// </summary>
    Task<TrainingResult> StartTrainingAsync(TrainingTask task, Action<TrainingProgress>? progressCallback = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止训练
    /// </summary>
    Task<bool> StopTrainingAsync(string taskId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取训练进度
    /// </summary>
    Task<TrainingProgress> GetTrainingProgressAsync(string taskId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 校验训练配置
    /// </summary>
    Task<ValidationResult> ValidateConfigurationAsync(TrainingConfiguration config);

    /// <summary>
    /// 获取支持的模型类型
    /// </summary>
    Task<ModelType[]> GetSupportedModelTypesAsync();

    /// <summary>
    /// 获取引擎信息
    /// </summary>
    Task<EngineInfo> GetEngineInfoAsync();
}
