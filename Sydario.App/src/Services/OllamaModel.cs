/*
 * Plain mutable holder for one Ollama model row, with size and modification time kept as strings.
 * Status starts as 未下载 and IsDownloaded as false.
 */
namespace Sydario.App.Services
{
    /// <summary>
    /// Ollama模型数据类
    /// </summary>
    public class OllamaModel
    {
        public string Name { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string ModifiedAt { get; set; } = string.Empty;
        public string Digest { get; set; } = string.Empty;
        public string Status { get; set; } = "未下载";
        public bool IsDownloaded { get; set; } = false;
    }
}
