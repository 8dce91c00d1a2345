using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 进程内训练完成事件总线；DI 注册为 <see cref="ITrainingLifecycleNotifier"/> 单例。
/// 训练服务仅调用 <see cref="NotifyTrainingCompleted"/>，不引用任何 Client。
/// </summary>
public sealed class TrainingLifecycleNotifier : ITrainingLifecycleNotifier
{
    public event EventHandler<UserTrainedModel>? TrainingCompleted;

    /// <summary>
    /// Handlers run synchronously on the caller's thread, so an exception thrown by a handler
    /// propagates back into the training service.
    /// </summary>
    public void NotifyTrainingCompleted(UserTrainedModel model)
        => TrainingCompleted?.Invoke(this, model);
}
