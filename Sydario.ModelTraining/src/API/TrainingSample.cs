namespace Sydario.ModelTraining.API;

/// <summary>
/// 单条训练样本：输入文本与标签（路由模型的标签为路由输出 JSON）
/// </summary>
public class TrainingSample
{
    public string Input { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>样本权重，转换器把它限定在 0.1..3.0</summary>
    public float Weight { get; set; } = 1.0f;
    public Dictionary<string, object> Metadata { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
