namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 训练语料来源接口
/// </summary>
public interface ITrainingCorpusSource
{
    /// <summary>
    /// 语料类型
    /// </summary>
    TrainingCorpusKind Kind { get; }

    /// <summary>
    /// 是否已实现
    /// </summary>
    bool IsImplemented { get; }

    /// <summary>
    /// 显示名称
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// 加载用户语料
    /// </summary>
    Task<IReadOnlyList<TrajectoryRecord>> LoadAsync(string userId, CorpusLoadOptions options, CancellationToken cancellationToken = default);
}
