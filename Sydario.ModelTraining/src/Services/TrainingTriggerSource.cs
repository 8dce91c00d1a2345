namespace Sydario.ModelTraining.Services;

/// <summary>
/// 重训练触发来源统一常量
/// 后台自动学习使用 "background"
/// 用户消息反馈使用 "feedback"
/// 手动触发使用 "manual"
/// </summary>
public static class TrainingTriggerSource
{
    /// <summary>
    /// 后台自动学习触发
    /// </summary>
    public const string Background = "background";

    /// <summary>
    /// 用户消息反馈触发
    /// </summary>
    public const string Feedback = "feedback";

    /// <summary>
    /// 手动触发
    /// </summary>
    public const string Manual = "manual";
}
