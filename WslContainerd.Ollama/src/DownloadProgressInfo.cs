namespace WslContainerd.Ollama;

/// <summary>下载状态。</summary>
public enum DownloadState
{
    NotStarted,
    Downloading,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// 模型下载（/api/pull）进度。ProgressPercentage 为 0..100 的整数；字节数未知时为 0。
/// </summary>
public class DownloadProgressInfo
{
    public string ModelName { get; set; } = string.Empty;
    public int ProgressPercentage { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public long CompletedSize { get; set; }
    /// <summary>字节/秒。</summary>
    public long DownloadSpeed { get; set; }
    public TimeSpan? EstimatedTimeRemaining { get; set; }
    public DownloadState State { get; set; }
    public string? ErrorMessage { get; set; }

    public bool IsFailed => State == DownloadState.Failed;

    public static DownloadProgressInfo CreateStart(string modelName) => new()
    {
        ModelName = modelName,
        State = DownloadState.Downloading,
        StatusMessage = "开始下载"
    };

    public static DownloadProgressInfo CreateCompleted(string modelName) => new()
    {
        ModelName = modelName,
        State = DownloadState.Completed,
        ProgressPercentage = 100,
        StatusMessage = "下载完成"
    };

    public static DownloadProgressInfo CreateFailed(string modelName, string errorMessage) => new()
    {
        ModelName = modelName,
        State = DownloadState.Failed,
        StatusMessage = "下载失败",
        ErrorMessage = errorMessage
    };
}
