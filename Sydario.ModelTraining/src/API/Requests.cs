namespace Sydario.ModelTraining.API;

/// <summary>
/// 创建推理模型报名令牌的请求
/// </summary>
public class CreateInferenceModelEnrollmentTokenRequest
{
    /// <summary>
    /// 发起报名的客户端实例 ID
    /// </summary>
    public string RequestedBy { get; set; } = string.Empty;
}

/// <summary>
/// 推理模型提交（登记 + 注册）请求
/// 推理端通过 HTTP 把已训练好的基座/LoRA 模型提交给训练模块登记与注册
/// </summary>
public class SubmitInferenceModelRequest
{
    /// <summary>
    /// 模型名称
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 模型版本
    /// </summary>
    public string Version { get; set; } = "v1.0.0";

    /// <summary>
    /// 模型描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 模型类型（必须是业务类型，与 IModelRegistry.Register 要求一致）
    /// </summary>
    public ModelType ModelType { get; set; } = ModelType.CustomTask;

    /// <summary>
    /// 模型文件在推理端节点上的绝对/相对路径
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// 物化为 LoadedModel 所需的全部组件路径；为空时退化为单文件 fallback
    /// </summary>
    public Artifacts? Artifacts { get; set; }
}
