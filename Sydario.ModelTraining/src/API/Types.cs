using System;

namespace Sydario.ModelTraining.API;

/// <summary>
/// 模型报名答复请求
/// </summary>
public class SubmitInferenceModelEnrollmentRequest
{
    /// <summary>
    /// 一次性令牌
    /// </summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// 完整模型元数据
    /// </summary>
    public UserTrainedModel Model { get; set; } = null!;
}

#if false // older duplicate of TrainingTask in TrainingModels.cs, the fuller copy, which builds
/// <summary>
/// 训练任务
/// </summary>
public class TrainingTask
{
    /// <summary>
    /// 任务ID
    /// </summary>
    public string TaskId { get; set; } = string.Empty;
    
    /// <summary>
    /// 模型类型
    /// </summary>
    public ModelType ModelType { get; set; }
    
    /// <summary>
    /// 训练配置
    /// </summary>
    public TrainingConfiguration Configuration { get; set; } = new();
    
    /// <summary>
    /// 训练数据
    /// </summary>
    public TrainingData[] TrainingData { get; set; } = new TrainingData[0];
    
    /// <summary>
    /// 验证数据
    /// </summary>
    public ValidationData[] ValidationData { get; set; } = new ValidationData[0];
    
    /// <summary>
    /// 任务状态
    /// </summary>
    public TrainingTaskStatus Status { get; set; }
    
    /// <summary>
    /// 用户ID
    /// </summary>
    public string UserId { get; set; } = string.Empty;
    
    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 优先级
    /// </summary>
    public TrainingPriority Priority { get; set; } = TrainingPriority.Normal;
}
#endif

/// <summary>
/// 训练任务状态
/// </summary>
public enum TrainingTaskStatus
{
    /// <summary>
    /// 已创建
    /// </summary>
    Created,
    
    /// <summary>
    /// 等待中
    /// </summary>
    Queued,
    
    /// <summary>
    /// 准备阶段
    /// </summary>
    Preparing,
    
    /// <summary>
    /// 训练中
    /// </summary>
    Training,
    
    /// <summary>
    /// 验证中
    /// </summary>
    Validating,
    
    /// <summary>
    /// 部署中
    /// </summary>
    Deploying,
    
    /// <summary>
    /// 已完成
    /// </summary>
    Completed,
    
    /// <summary>
    /// 失败
    /// </summary>
    Failed,
    
    /// <summary>
    /// 已取消
    /// </summary>
    Cancelled,
    
    /// <summary>
    /// 已暂停
    /// </summary>
    Paused,

    // 界面按个人训练任务状态使用
    Pending,
    Running
}

#if false // duplicate of TrainingPriority in TrainingModels.cs, which builds
/// <summary>
/// 训练优先级
/// </summary>
public enum TrainingPriority
{
    /// <summary>
    /// 低
    /// </summary>
    Low,
    
    /// <summary>
    /// 正常
    /// </summary>
    Normal,
    
    /// <summary>
    /// 高
    /// </summary>
    High,
    
    /// <summary>
    /// 紧急
    /// </summary>
    Urgent
}
#endif

/// <summary>
/// 训练模型类型
/// </summary>
public enum ModelType
{
    /// <summary>
    /// NLP意图分类模型
    /// </summary>
    IntentClassification,

    /// <summary>
    /// 快速响应模型（本地轻量模型）
    /// </summary>
    QuickResponse,

    /// <summary>
    /// 工具选择模型
    /// </summary>
    ToolSelection,

    /// <summary>
    /// 上下文理解模型
    /// </summary>
    ContextUnderstanding,

    /// <summary>
    /// 自定义任务模型
    /// </summary>
    CustomTask,

    /// <summary>
    /// 情感分析模型
    /// </summary>
    SentimentAnalysis,

    /// <summary>
    /// 实体识别模型
    /// </summary>
    EntityRecognition,

    /// <summary>
    /// 文本分类模型
    /// </summary>
    TextClassification,

    /// <summary>
    /// 文本嵌入模型
    /// </summary>
    TextEmbedding,

    // 以下为调用方（推理引擎、路由、界面）使用的类型
    IntentRecognition,
    UserProfiling,
    ToolRoutingHeuristic,
    ToolRoutingClassifier,
    ReflexRoutingClassifier,
    TransformerRouting,
    Reflex,
    Router,
    RouterNetwork,
    MoERouter,
    ModalityClassifier,
    ModelSelector,
    Lightweight,
    ReasoningSpecialized,
    General,
    Custom
}
