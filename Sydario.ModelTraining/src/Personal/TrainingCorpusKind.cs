namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 训练语料类型
/// </summary>
public enum TrainingCorpusKind
{
    /// <summary>
    /// 实时对话
    /// </summary>
    LiveConversation,

    /// <summary>
    /// 调试导入
    /// </summary>
    DebugImport,

    /// <summary>
    /// 知识库
    /// </summary>
    KnowledgeBase,

    /// <summary>
    /// 24小时行为
    /// </summary>
    Behavior24h,

    /// <summary>
    /// 多模态
    /// </summary>
    Multimodal
}
