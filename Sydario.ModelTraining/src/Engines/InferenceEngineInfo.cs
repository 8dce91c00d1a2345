using System.Collections.Generic;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// 引擎信息
/// 包含推理引擎的详细信息
/// </summary>
public class InferenceEngineInfo
{
    /// <summary>
    /// 引擎名称
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 引擎版本
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// 引擎描述
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 支持的模型格式
    /// </summary>
    public string[] SupportedFormats { get; set; } = new string[0];

    /// <summary>
    /// 引擎特性
    /// </summary>
    public Dictionary<string, object> Features { get; set; } = new();

    /// <summary>
    /// 支持的模型格式（InferenceEngine 填写）
    /// </summary>
    public string[] SupportedModelFormats { get; set; } = Array.Empty<string>();

    /// <summary>
    /// 支持的数据类型
    /// </summary>
    public string[] SupportedDataTypes { get; set; } = Array.Empty<string>();

    /// <summary>
    /// 最大/当前并发推理数
    /// </summary>
    public int MaxConcurrentInferences { get; set; }
    public int CurrentConcurrentInferences { get; set; }

    /// <summary>
    /// 当前资源占用
    /// </summary>
    public ResourceUsage CurrentResourceUsage { get; set; } = new();
}
