using System.Collections.Generic;

namespace Sydario.ModelTraining.API;

#if false // older duplicate of TrainingProgress in TrainingModels.cs, the fuller copy, which builds
/// <summary>
/// 训练进度
/// </summary>
public class TrainingProgress
{
    /// <summary>
    /// 任务ID
    /// </summary>
    public string TaskId { get; set; } = string.Empty;
    
    /// <summary>
    /// 当前阶段
    /// </summary>
    public TrainingPhase Phase { get; set; }
    
    /// <summary>
    /// 完成百分比
    /// </summary>
    public float CompletionPercentage { get; set; }
    
    /// <summary>
    /// 当前轮次
    /// </summary>
    public int CurrentEpoch { get; set; }
    
    /// <summary>
    /// 总轮次
    /// </summary>
    public int TotalEpochs { get; set; }
    
    /// <summary>
    /// 当前损失
    /// </summary>
    public float CurrentLoss { get; set; }
    
    /// <summary>
    /// 训练集损失
    /// </summary>
    public float TrainLoss { get; set; }
    
    /// <summary>
    /// 验证集损失
    /// </summary>
    public float ValidationLoss { get; set; }
    
    /// <summary>
    /// 训练指标
    /// </summary>
    public Dictionary<string, float> Metrics { get; set; } = new();
    
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 当前时间
    /// </summary>
    public DateTime CurrentTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 预估剩余时间
    /// </summary>
    public TimeSpan EstimatedRemainingTime { get; set; }
    
    /// <summary>
    /// 当前批次
    /// </summary>
    public int CurrentBatch { get; set; }
    
    /// <summary>
    /// 总批次数
    /// </summary>
    public int TotalBatches { get; set; }
    
    /// <summary>
    /// 学习率
    /// </summary>
    public float LearningRate { get; set; }
    
    /// <summary>
    /// 资源使用情况
    /// </summary>
    public ResourceUsage ResourceUsage { get; set; } = new();
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// 日志消息
    /// </summary>
    public List<LogEntry> LogEntries { get; set; } = new();
}
#endif

/// <summary>
/// 训练指标
/// </summary>
public class TrainingMetrics
{
    /// <summary>
    /// 准确率
    /// </summary>
    public float Accuracy { get; set; }
    
    /// <summary>
    /// 精确率
    /// </summary>
    public float Precision { get; set; }
    
    /// <summary>
    /// 召回率
    /// </summary>
    public float Recall { get; set; }
    
    /// <summary>
    /// F1分数
    /// </summary>
    public float F1Score { get; set; }
    
    /// <summary>
    /// AUC-ROC
    /// </summary>
    public float AucRoc { get; set; }
    
    /// <summary>
    /// 均方误差
    /// </summary>
    public float MeanSquaredError { get; set; }
    
    /// <summary>
    /// 平均绝对误差
    /// </summary>
    public float MeanAbsoluteError { get; set; }
    
    /// <summary>
    /// 训练损失
    /// </summary>
    public float TrainingLoss { get; set; }
    
    /// <summary>
    /// 验证损失
    /// </summary>
    public float ValidationLoss { get; set; }
    
    /// <summary>
    /// 测试损失
    /// </summary>
    public float TestingLoss { get; set; }
    
    /// <summary>
    /// 自定义指标
    /// </summary>
    public Dictionary<string, float> CustomMetrics { get; set; } = new();
}

/// <summary>
/// 日志条目
/// </summary>
public class LogEntry
{
    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 日志级别
    /// </summary>
    public LogLevel Level { get; set; }
    
    /// <summary>
    /// 消息
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 分类
    /// </summary>
    public string Category { get; set; } = string.Empty;
}

/// <summary>
/// 训练阶段
/// </summary>
public enum TrainingPhase
{
    /// <summary>
    /// 准备阶段
    /// </summary>
    Preparation,
    
    /// <summary>
    /// 数据预处理
    /// </summary>
    DataPreprocessing,
    
    /// <summary>
    /// 模型初始化
    /// </summary>
    ModelInitialization,
    
    /// <summary>
    /// 训练中
    /// </summary>
    Training,
    
    /// <summary>
    /// 验证中
    /// </summary>
    Validation,
    
    /// <summary>
    /// 模型保存
    /// </summary>
    ModelSaving,
    
    /// <summary>
    /// 部署中
    /// </summary>
    Deployment,
    
    /// <summary>
    /// 已完成
    /// </summary>
    Completion,

    // 界面显示个人训练阶段时使用
    Preparing,
    DataPreparation,
    Initialization,
    ModelTraining,
    Evaluation,
    Saving,
    Publishing,
    Completed,
    Failed
}

#if false // older duplicate of LogLevel in TrainingModels.cs, which builds
/// <summary>
/// 日志级别
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// 调试
    /// </summary>
    Debug,
    
    /// <summary>
    /// 信息
    /// </summary>
    Information,
    
    /// <summary>
    /// 警告
    /// </summary>
    Warning,
    
    /// <summary>
    /// 错误
    /// </summary>
    Error,
    
    /// <summary>
    /// 严重
    /// </summary>
    Critical
}
#endif
