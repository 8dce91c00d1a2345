namespace Sydario.ModelTraining.API;

/// <summary>
/// 推理引擎中已注册模型的信息
/// </summary>
public class ModelInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ModelType Type { get; set; }
    public string Version { get; set; } = string.Empty;
    /// <summary>模型文件大小（字节）</summary>
    public long Size { get; set; }
    public string InputFormat { get; set; } = string.Empty;
    public string OutputFormat { get; set; } = string.Empty;
}
