namespace Sydario.ModelTraining.API;

/// <summary>
/// 模型推理服务接口
/// 提供模型推理和预测功能
/// </summary>
public interface IModelInferenceService
{
    /// <summary>
    /// 执行单次推理
    /// </summary>
    /// <param name="request">推理请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>推理结果</returns>
    Task<InferenceResult> InferAsync(InferenceRequest request, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 批量推理
    /// </summary>
    /// <param name="requests">批量请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>批量结果</returns>
    Task<InferenceResult[]> BatchInferAsync(InferenceRequest[] requests, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取模型信息
    /// </summary>
    /// <param name="modelId">模型ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>模型信息</returns>
    Task<ModelInfo> GetModelInfoAsync(string modelId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 检查模型可用性
    /// </summary>
    /// <param name="modelId">模型ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否可用</returns>
    Task<bool> IsModelAvailableAsync(string modelId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 卸载模型
    /// </summary>
    /// <param name="modelId">模型ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功</returns>
    Task<bool> UndeployModelAsync(string modelId, CancellationToken cancellationToken = default);
}

/// <summary>
/// 推理请求
/// </summary>
public class InferenceRequest
{
    /// <summary>
    /// 模型ID
    /// </summary>
    public string ModelId { get; set; } = string.Empty;
    
    /// <summary>
    /// 输入文本
    /// </summary>
    public string Input { get; set; } = string.Empty;
    
    /// <summary>
    /// 上下文信息
    /// </summary>
    public Dictionary<string, object> Context { get; set; } = new();
    
    /// <summary>
    /// 推理参数
    /// </summary>
    public InferenceParameters Parameters { get; set; } = new();
    
    /// <summary>
    /// 请求ID
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
    
    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// 推理参数
/// </summary>
public class InferenceParameters
{
    /// <summary>
    /// 温度参数（控制随机性）
    /// </summary>
    public float Temperature { get; set; } = 1.0f;
    
    /// <summary>
    /// Top-P核采样
    /// </summary>
    public float TopP { get; set; } = 0.9f;
    
    /// <summary>
    /// Top-K采样
    /// </summary>
    public int TopK { get; set; } = 50;
    
    /// <summary>
    /// 最大输出长度
    /// </summary>
    public int MaxLength { get; set; } = 100;
    
    /// <summary>
    /// 重复惩罚
    /// </summary>
    public float RepetitionPenalty { get; set; } = 1.0f;
    
    /// <summary>
    /// 是否流式输出
    /// </summary>
    public bool StreamOutput { get; set; } = false;
}
