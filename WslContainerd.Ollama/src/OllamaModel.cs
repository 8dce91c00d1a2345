namespace WslContainerd.Ollama;

/// <summary>
/// 本机 Ollama 中的一个模型（取自 /api/tags）。Size 为可读文本，如 "4.7 GB"。
/// </summary>
public class OllamaModel
{
    public string Name { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
    public string ModifiedAt { get; set; } = string.Empty;
    public string Digest { get; set; } = string.Empty;
    public bool IsDownloaded { get; set; }
    public string Status { get; set; } = string.Empty;
}
