namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 语料来源的逻辑分组：轨迹表（routing_feedback 中的真实对话与反馈）由 LiveConversation 来源提供。
/// </summary>
public static class TrainingCorpusSourceKind
{
    public const TrainingCorpusKind TrajectoryTable = TrainingCorpusKind.LiveConversation;
}
