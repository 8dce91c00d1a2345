using System;
using System.Collections.Generic;

namespace Sydario.ModelTraining.API {
    /// <summary>
    /// 训练任务
    /// </summary>
    public class TrainingTask {
        /// <summary>
        /// 任务唯一标识
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// 模型类型
        /// </summary>
        public ModelType ModelType { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// 模型名称
        /// </summary>
        public string ModelName { get; set; } = string.Empty;

        /// <summary>
        /// 模型用途
        /// </summary>
        public string Purpose { get; set; } = string.Empty;

        /// <summary>
        /// 训练配置
        /// </summary>
        public TrainingConfiguration Configuration { get; set; } = new();

        /// <summary>
        /// 训练数据
        /// </summary>
        public TrainingData TrainingData { get; set; } = new();

        /// <summary>
        /// 验证数据
        /// </summary>
        public TrainingData? ValidationData { get; set; }

        /// <summary>
        /// 用户明确表示不希望路由到当前模型的输入样本（精确匹配规避）
        /// </summary>
        public string[]? NegativeInputBlocklist { get; set; }

        /// <summary>
        /// 任务状态
        /// </summary>
        public TrainingTaskStatus Status { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartedAt { get; set; }

        /// <summary>
        /// 完成时间
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// 训练结果
        /// </summary>
        public TrainingResult? Result { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// 是否启用反射机制
        /// </summary>
        public bool EnableReflex { get; set; } = true;

        /// <summary>
        /// 训练优先级
        /// </summary>
        public TrainingPriority Priority { get; set; } = TrainingPriority.Normal;

        /// <summary>
        /// 资源使用情况
        /// </summary>
        public ResourceUsage ResourceUsage { get; set; } = new();

        /// <summary>
        /// 训练进度
        /// </summary>
        public TrainingProgress Progress { get; set; } = new();
    }

    /// <summary>
    /// 训练进度
    /// </summary>
    public class TrainingProgress {
        /// <summary>
        /// 当前轮次
        /// </summary>
        public int CurrentEpoch { get; set; }

        /// <summary>
        /// 总轮次
        /// </summary>
        public int TotalEpochs { get; set; }

        /// <summary>
        /// 当前批次
        /// </summary>
        public int CurrentBatch { get; set; }

        /// <summary>
        /// 总批次
        /// </summary>
        public int TotalBatches { get; set; }

        /// <summary>
        /// 训练损失
        /// </summary>
        public float TrainingLoss { get; set; }

        /// <summary>
        /// 验证损失
        /// </summary>
        public float ValidationLoss { get; set; }

        /// <summary>
        /// 训练准确率
        /// </summary>
        public float TrainingAccuracy { get; set; }

        /// <summary>
        /// 验证准确率
        /// </summary>
        public float ValidationAccuracy { get; set; }

        /// <summary>
        /// 进度百分比
        /// </summary>
        public float ProgressPercentage { get; set; }

        /// <summary>
        /// 预估剩余时间
        /// </summary>
        public TimeSpan EstimatedTimeRemaining { get; set; }

        /// <summary>
        /// 当前阶段
        /// </summary>
        public TrainingPhase CurrentPhase { get; set; }

        /// <summary>
        /// 各阶段进度
        /// </summary>
        public Dictionary<TrainingPhase, float> PhaseProgress { get; set; } = new();

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// 训练结果
    /// </summary>
    public class TrainingResult {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 最终准确率
        /// </summary>
        public float FinalAccuracy { get; set; }

        /// <summary>
        /// 最终损失
        /// </summary>
        public float FinalLoss { get; set; }

        /// <summary>
        /// 训练时间
        /// </summary>
        public TimeSpan TrainingTime { get; set; }

        /// <summary>
        /// 模型文件路径
        /// </summary>
        public string ModelFilePath { get; set; } = string.Empty;

        /// <summary>
        /// 模型版本
        /// </summary>
        public string ModelVersion { get; set; } = string.Empty;

        /// <summary>
        /// 模型大小（字节）
        /// </summary>
        public long ModelSize { get; set; }

        /// <summary>
        /// 训练指标
        /// </summary>
        public Dictionary<string, float> Metrics { get; set; } = new();

        /// <summary>
        /// 训练日志
        /// </summary>
        public List<TrainingLogEntry> Logs { get; set; } = new();

        /// <summary>
        /// 完成时间
        /// </summary>
        public DateTime CompletedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 错误信息（如果失败）
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// 训练日志条目
    /// </summary>
    public class TrainingLogEntry {
        /// <summary>
        /// 日志级别
        /// </summary>
        public LogLevel Level { get; set; }

        /// <summary>
        /// 时间戳
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 日志消息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 附加数据
        /// </summary>
        public Dictionary<string, object> Details { get; set; } = new();
    }

    /// <summary>
    /// 训练优先级
    /// </summary>
    public enum TrainingPriority {
        /// <summary>
        /// 低优先级
        /// </summary>
        Low,

        /// <summary>
        /// 普通优先级
        /// </summary>
        Normal,

        /// <summary>
        /// 高优先级
        /// </summary>
        High,

        /// <summary>
        /// 紧急优先级
        /// </summary>
        Urgent
    }

    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogLevel {
        /// <summary>
        /// 调试信息
        /// </summary>
        Debug,

        /// <summary>
        /// 一般信息
        /// </summary>
        Info,

        /// <summary>
        /// 警告
        /// </summary>
        Warning,

        /// <summary>
        /// 错误
        /// </summary>
        Error,

        /// <summary>
        /// 关键错误
        /// </summary>
        Critical
    }

    /// <summary>
    /// 资源使用情况
    /// </summary>
    public class ResourceUsage {
        /// <summary>
        /// CPU使用率
        /// </summary>
        public float CpuUsage { get; set; }

        /// <summary>
        /// 内存使用量（MB）
        /// </summary>
        public long MemoryUsage { get; set; }

        /// <summary>
        /// GPU使用率
        /// </summary>
        public float GpuUsage { get; set; }

        /// <summary>
        /// GPU内存使用量（MB）
        /// </summary>
        public long GpuMemoryUsage { get; set; }

        /// <summary>
        /// 磁盘使用量（MB）
        /// </summary>
        public long DiskUsage { get; set; }

        /// <summary>
        /// 网络使用量（MB）
        /// </summary>
        public long NetworkUsage { get; set; }

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }
}
