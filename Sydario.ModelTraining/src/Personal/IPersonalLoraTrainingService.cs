namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 个人 LoRA 训练服务接口
/// </summary>
public interface IPersonalLoraTrainingService
{
    /// <summary>
    /// 检查显存门槛
    /// </summary>
    Task<VramGateResult> CheckVramGateAsync(CancellationToken ct = default);

    /// <summary>
    /// 启动训练
    /// </summary>
    Task<PersonalTrainingJob> StartTrainingAsync(PersonalTrainingJobRequest request, CancellationToken ct = default);

    /// <summary>
    /// 列出用户的训练任务
    /// </summary>
    Task<IReadOnlyList<PersonalTrainingJob>> ListJobsAsync(string userId, CancellationToken ct = default);

    /// <summary>
    /// 列出用户的模型产物
    /// </summary>
    Task<IReadOnlyList<PersonalModelArtifact>> ListArtifactsAsync(string userId, CancellationToken ct = default);

    /// <summary>
    /// 激活模型产物
    /// </summary>
    Task<bool> ActivateArtifactAsync(string userId, Guid artifactId, CancellationToken ct = default);

    /// <summary>
    /// 回滚到父产物
    /// </summary>
    Task<bool> RollbackToParentAsync(string userId, Guid artifactId, CancellationToken ct = default);

    /// <summary>
    /// 停用模型产物
    /// </summary>
    Task DeactivateArtifactAsync(string userId, Guid artifactId, CancellationToken ct = default);

    /// <summary>
    /// 导出训练轨迹
    /// </summary>
    Task<TrajectoryExportResult> ExportTrajectoriesAsync(string userId, CancellationToken ct = default);

    /// <summary>
    /// 统计待训练样本数
    /// </summary>
    Task<int> CountPendingSamplesAsync(string userId, bool continueFromParent, CancellationToken ct = default);
}
