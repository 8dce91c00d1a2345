namespace Sydario.ModelTraining.API;

/// <summary>
/// 用户训练得到的模型（user_trained_models 表的一行）
/// </summary>
public class UserTrainedModel
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public ModelType ModelType { get; set; }
    public string Version { get; set; } = string.Empty;
    /// <summary>产生该模型的训练任务 ID；无任务时为空串</summary>
    public string TrainingTaskId { get; set; } = string.Empty;
    /// <summary>主产物路径（.zip / .json / .onnx）</summary>
    public string ModelFilePath { get; set; } = string.Empty;
    /// <summary>字节</summary>
    public long ModelSize { get; set; }
    public float Accuracy { get; set; }
    /// <summary>同一用户同一类型通常只有一个激活模型</summary>
    public bool IsActive { get; set; }
    public bool IsReflexModel { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastUsedAt { get; set; } = DateTime.UtcNow;
    public int UsageCount { get; set; }
    public string Description { get; set; } = string.Empty;
    public string[] Tags { get; set; } = Array.Empty<string>();
    public TimeSpan EstimatedResponseTime { get; set; }
    public Dictionary<string, float> PerformanceMetrics { get; set; } = new();
}
