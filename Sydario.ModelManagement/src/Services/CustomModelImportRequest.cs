namespace Sydario.ModelManagement.Services;

/// <summary>
/// 自定义模型导入请求（GGUF 导入或登记本机 Ollama 模型）。
/// </summary>
public sealed class CustomModelImportRequest
{
    /// <summary>显示名称；为空时按文件名或 Ollama 名推导。</summary>
    public string? DisplayName { get; set; }

    /// <summary>目标 Ollama 模型名；为空时按文件名生成。</summary>
    public string? OllamaName { get; set; }

    /// <summary>GGUF 主文件路径（多分片时任一分片均可）。</summary>
    public string? GgufPrimaryPath { get; set; }

    /// <summary>登记本机模型时使用的已有 Ollama 模型名。</summary>
    public string? ExistingOllamaName { get; set; }

    /// <summary>用户选择的能力标签。</summary>
    public List<string>? Tags { get; set; }

    /// <summary>导入方式（gguf / local_ollama）。</summary>
    public string? ImportKind { get; set; }

    /// <summary>模型描述；为空时使用默认描述。</summary>
    public string? Description { get; set; }
}
