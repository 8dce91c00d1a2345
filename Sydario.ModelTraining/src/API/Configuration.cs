namespace Sydario.ModelTraining.API;

#if false // older duplicate of TrainingConfiguration in CreateTrainingTaskRequest.cs, the fuller copy, which builds
/// <summary>
/// 训练配置
/// </summary>
public class TrainingConfiguration
{
    /// <summary>
    /// 训练轮数
    /// </summary>
    public int Epochs { get; set; } = 10;

    /// <summary>
    /// 批次大小
    /// </summary>
    public int BatchSize { get; set; } = 32;

    /// <summary>
    /// 学习率
    /// </summary>
    public float LearningRate { get; set; } = 0.01f;
    
    /// <summary>
    /// 优化器类型
    /// </summary>
    public OptimizerType OptimizerType { get; set; } = OptimizerType.Adam;
    
    /// <summary>
    /// 损失函数类型
    /// </summary>
    public LossFunctionType LossFunctionType { get; set; } = LossFunctionType.CrossEntropy;
    
    /// <summary>
    /// 训练集比例
    /// </summary>
    public float TrainSplitRatio { get; set; } = 0.8f;
    /// <summary>
    /// 测试集比例
    /// </summary>
    public float TestSplitRatio { get; set; } = 0.1f;
    
    /// <summary>
    /// 与 TestSplitRatio 共同切分：此比例起为独立验证集，供训练质量检查使用。
    /// 默认 0.1（与原先 1-Train-Test 的验证段一致）。
    /// </summary>
    public float ValidationSplitRatio { get; set; } = 0.1f;
    
    /// <summary>
    /// 早停的最大轮数
    /// </summary>
    public int EarlyStoppingPatience { get; set; } = 5;
    
    /// <summary>
    /// 最小改善阈值
    /// </summary>
    public float MinImprovementThreshold { get; set; } = 0.001f;
    
    /// <summary>
    /// 检查点保存频率（轮数）
    /// </summary>
    public int CheckpointFrequency { get; set; } = 5;
    
    /// <summary>
    /// 是否使用数据增强
    /// </summary>
    public bool UseDataAugmentation { get; set; } = false;
    
    /// <summary>
    /// 模型特定配置
    /// </summary>
    public Dictionary<string, object> ModelSpecificConfig { get; set; } = new();
}
#endif

/// <summary>
/// 优化器类型
/// </summary>
public enum OptimizerType
{
    /// <summary>
    /// Adam优化器
    /// </summary>
    Adam,
    
    /// <summary>
    /// SGD优化器
    /// </summary>
    SGD,
    
    /// <summary>
    /// RMSprop优化器
    /// </summary>
    RMSprop,
    
    /// <summary>
    /// AdaGrad优化器
    /// </summary>
    AdaGrad,
    
    /// <summary>
    /// AdaDelta优化器
    /// </summary>
    AdaDelta
}

/// <summary>
/// 损失函数类型
/// </summary>
public enum LossFunctionType
{
    /// <summary>
    /// 交叉熵损失
    /// </summary>
    CrossEntropy,
    
    /// <summary>
    /// 均方误差损失
    /// </summary>
    MeanSquaredError,
    
    /// <summary>
    /// 平均绝对误差损失
    /// </summary>
    MeanAbsoluteError,
    
    /// <summary>
    /// 二元交叉熵损失
    /// </summary>
    BinaryCrossEntropy,
    
    /// <summary>
    /// Hinge损失
    /// </summary>
    Hinge,
    
    /// <summary>
    /// Focal损失
    /// </summary>
    Focal
}
