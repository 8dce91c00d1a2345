using WslContainerd.Ollama;

namespace Sydario.ModelManagement.Interfaces;

/// <summary>
/// 模型下载状态
/// </summary>
public class ModelDownloadStatus
{
    /// <summary>
    /// 模型名称
    /// </summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// 下载状态
    /// </summary>
    public DownloadState State { get; set; }

    /// <summary>
    /// 下载进度（0-100）
    /// </summary>
    public int Progress { get; set; }

    /// <summary>
    /// 已下载字节数
    /// </summary>
    public long DownloadedBytes { get; set; }

    /// <summary>
    /// 总字节数
    /// </summary>
    public long TotalBytes { get; set; }

    /// <summary>
    /// 下载速度（字节/秒）
    /// </summary>
    public long DownloadSpeed { get; set; }

    /// <summary>
    /// 下载开始时间
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// 预计完成时间
    /// </summary>
    public DateTime? EstimatedCompletionTime { get; set; }

    /// <summary>
    /// 错误信息（如果下载失败）
    /// </summary>
    public string? ErrorMessage { get; set; }
}
