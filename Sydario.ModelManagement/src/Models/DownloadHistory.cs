using WslContainerd.Ollama;
using System.Text.Json.Serialization;

namespace Sydario.ModelManagement.Models;

/// <summary>
/// 下载历史记录模型 - JSON序列化结构
/// </summary>
public class DownloadHistory
{
    /// <summary>
    /// 下载记录ID
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// 模型名称
    /// </summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// 下载状态
    /// </summary>
    public DownloadState State { get; set; }

    /// <summary>
    /// 文件大小
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// 下载速度 (bytes/sec)
    /// </summary>
    public long DownloadSpeed { get; set; }

    /// <summary>
    /// 源URL
    /// </summary>
    public string? SourceUrl { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 下载进度 (0-100)
    /// </summary>
    public int Progress { get; set; }

    /// <summary>
    /// 是否自动下载
    /// </summary>
    public bool IsAutoDownload { get; set; }

    /// <summary>
    /// 用户ID（如果有多用户支持）
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 下载持续时间 - 计算属性，不序列化
    /// </summary>
    [JsonIgnore]
    public TimeSpan? Duration => EndTime.HasValue ? EndTime.Value - StartTime : null;

    /// <summary>
    /// 是否成功完成 - 计算属性，不序列化
    /// </summary>
    [JsonIgnore]
    public bool IsSuccessful => State == DownloadState.Completed;

    /// <summary>
    /// 是否失败 - 计算属性，不序列化
    /// </summary>
    [JsonIgnore]
    public bool IsFailed => State == DownloadState.Failed;

    /// <summary>
    /// 是否被取消 - 计算属性，不序列化
    /// </summary>
    [JsonIgnore]
    public bool IsCancelled => State == DownloadState.Cancelled;

    /// <summary>
    /// 格式化文件大小
    /// </summary>
    /// <returns>格式化后的大小字符串</returns>
    public string GetFormattedFileSize()
    {
        // Divides by 1024 until the value is below 1024 or the unit is TB. Example: 1536 gives
        // "1.5 KB", and 1024^5 bytes gives "1024 TB".
        if (FileSize == 0) return "0 B";

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = FileSize;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// 格式化下载速度
    /// </summary>
    /// <returns>格式化后的速度字符串</returns>
    public string GetFormattedDownloadSpeed()
    {
        // Stops at GB/s. Negative speeds skip the loop and print as bytes.
        if (DownloadSpeed == 0) return "0 B/s";

        string[] sizes = { "B/s", "KB/s", "MB/s", "GB/s" };
        double len = DownloadSpeed;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// 格式化持续时间
    /// </summary>
    /// <returns>格式化后的时间字符串</returns>
    public string GetFormattedDuration()
    {
        // Null until EndTime is set. The unit is chosen by total size. Example: 90 seconds gives
        // "1.5分钟", and 2 hours 30 minutes gives "2.5小时".
        if (!Duration.HasValue) return "未知";

        var duration = Duration.Value;
        if (duration.TotalSeconds < 60)
            return $"{duration.TotalSeconds:F1}秒";
        if (duration.TotalMinutes < 60)
            return $"{duration.TotalMinutes:F1}分钟";
        return $"{duration.TotalHours:F1}小时";
    }
}
