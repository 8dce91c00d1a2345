using System.Collections.Generic;

namespace Sydario.ModelTraining.API;

/// <summary>
/// 推理结果
/// </summary>
public class InferenceResult
{
    /// <summary>
    /// 请求ID
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
    
    /// <summary>
    /// 预测输出
    /// </summary>
    public string Output { get; set; } = string.Empty;
    
    /// <summary>
    /// 置信度
    /// </summary>
    public float Confidence { get; set; }
    
    /// <summary>
    /// 推理延迟
    /// </summary>
    public TimeSpan ProcessingTime { get; set; }
    
    /// <summary>
    /// 模型ID
    /// </summary>
    public string ModelId { get; set; } = string.Empty;
    
    /// <summary>
    /// 元数据
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// 推理持续时间
    /// </summary>
    public double DurationMs { get; set; }

    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }
}
