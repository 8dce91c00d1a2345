namespace Sydario.ModelTraining.API;

/// <summary>
/// 训练生命周期通知器接口
/// 负责在训练任务完成后发布通知事件
/// </summary>
public interface ITrainingLifecycleNotifier
{
    /// <summary>
    /// 训练完成事件，订阅方可接收训练完成后的 UserTrainedModel
    /// </summary>
    event EventHandler<UserTrainedModel>? TrainingCompleted;

    /// <summary>
    /// 发布训练完成通知
    /// </summary>
    /// <param name="model">训练完成的用户模型</param>
    void NotifyTrainingCompleted(UserTrainedModel model);
}
