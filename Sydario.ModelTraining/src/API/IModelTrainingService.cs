namespace Sydario.ModelTraining.API;

/// <summary>
/// 模型训练服务接口
/// 提供模型训练管理功能
/// </summary>
public interface IModelTrainingService
{
    /// <summary>
    /// 创建训练任务
    /// </summary>
    /// <param name="request">训练任务请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>创建的训练任务</returns>
    Task<TrainingTask> CreateTrainingTaskAsync(CreateTrainingTaskRequest request, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 启动训练任务
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <param name="progressCallback">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功启动</returns>
    Task<bool> StartTrainingAsync(string taskId, Action<TrainingProgress>? progressCallback = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取训练进度
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>训练进度</returns>
    Task<TrainingProgress> GetTrainingProgressAsync(string taskId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 停止训练任务
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功停止</returns>
    Task<bool> StopTrainingAsync(string taskId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 部署训练好的模型
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>部署的模型</returns>
    Task<DeployedModel> DeployTrainedModelAsync(string taskId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取用户的模型列表
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>模型列表</returns>
    Task<UserTrainedModel[]> ListUserModelsAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除模型
    /// </summary>
    /// <param name="modelId">模型ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功删除</returns>
    Task<bool> DeleteModelAsync(string modelId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取训练任务详情
    /// </summary>
    /// <param name="taskId">任务ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>训练任务</returns>
    Task<TrainingTask> GetTrainingTaskAsync(string taskId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取训练历史记录
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>训练历史</returns>
    Task<TrainingTask[]> GetTrainingHistoryAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 记录对 UserTrainedModel 的一次使用
    /// </summary>
    /// <param name="modelId">UserTrainedModel 主键 ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task RecordModelUsageAsync(string modelId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 回滚用户指定模型类型的当前激活模型
    /// </summary>
    Task<UserTrainedModel> RollbackActiveModelAsync(string userId, ModelType modelType, CancellationToken cancellationToken = default);
}
