namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 个人训练任务与模型产物存储接口
/// </summary>
public interface IPersonalArtifactStore
{
    /// <summary>
    /// 确保数据集记录存在，返回该名称所存的数据集 id
    /// </summary>
    Task<Guid> EnsureDatasetAsync(Guid datasetId, string name, int sampleCount, CancellationToken ct = default);

    /// <summary>
    /// 新增训练任务
    /// </summary>
    Task InsertJobAsync(PersonalTrainingJob job, Guid datasetId, CancellationToken ct = default);

    /// <summary>
    /// 更新训练任务
    /// </summary>
    Task UpdateJobAsync(PersonalTrainingJob job, CancellationToken ct = default);

    /// <summary>
    /// 新增模型产物
    /// </summary>
    Task InsertArtifactAsync(PersonalModelArtifact artifact, Guid? datasetId, CancellationToken ct = default);

    /// <summary>
    /// 停用用户除指定产物外的其他产物
    /// </summary>
    Task DeactivateOtherArtifactsAsync(string userId, Guid keepId, CancellationToken ct = default);

    /// <summary>
    /// 列出用户的模型产物
    /// </summary>
    Task<IReadOnlyList<PersonalModelArtifact>> ListArtifactsAsync(string userId, CancellationToken ct = default);

    /// <summary>
    /// 按ID获取模型产物
    /// </summary>
    Task<PersonalModelArtifact> GetArtifactAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// 按 Ollama 模型名查找模型产物
    /// </summary>
    Task<PersonalModelArtifact> FindByOllamaModelNameAsync(string ollamaModelName, CancellationToken ct = default);

    /// <summary>
    /// 列出用户的训练任务
    /// </summary>
    Task<IReadOnlyList<PersonalTrainingJob>> ListJobsAsync(string userId, int limit = 50, CancellationToken ct = default);

    /// <summary>
    /// 设置模型产物的激活状态
    /// </summary>
    Task SetActiveArtifactAsync(Guid artifactId, string userId, bool active, CancellationToken ct = default);

    /// <summary>
    /// 将中断的训练任务标记为失败
    /// </summary>
    /// <returns>受影响的任务数</returns>
    Task<int> FailInterruptedJobsAsync(string reason, CancellationToken ct = default);
}
