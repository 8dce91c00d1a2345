using Sydario.ModelManagement.Models;

namespace Sydario.ModelManagement.Interfaces;

/// <summary>
/// 下载历史记录服务接口
/// </summary>
public interface IDownloadHistoryService
{
    /// <summary>
    /// 添加下载历史记录
    /// </summary>
    Task<bool> AddDownloadHistoryAsync(DownloadHistory history);

    /// <summary>
    /// 更新下载历史记录
    /// </summary>
    Task<bool> UpdateDownloadHistoryAsync(DownloadHistory history);

    /// <summary>
    /// 获取所有下载历史记录
    /// </summary>
    Task<List<DownloadHistory>> GetAllDownloadHistoryAsync();

    /// <summary>
    /// 根据模型名称获取下载历史记录
    /// </summary>
    Task<List<DownloadHistory>> GetDownloadHistoryByModelAsync(string modelName);

    /// <summary>
    /// 根据日期范围获取下载历史记录
    /// </summary>
    Task<List<DownloadHistory>> GetDownloadHistoryByDateRangeAsync(DateTime startDate, DateTime endDate);

    /// <summary>
    /// 获取最近的下载历史记录
    /// </summary>
    Task<List<DownloadHistory>> GetRecentDownloadHistoryAsync(int count = 10);

    /// <summary>
    /// 获取成功的下载历史记录
    /// </summary>
    Task<List<DownloadHistory>> GetSuccessfulDownloadsAsync();

    /// <summary>
    /// 获取失败的下载历史记录
    /// </summary>
    Task<List<DownloadHistory>> GetFailedDownloadsAsync();

    /// <summary>
    /// 删除下载历史记录
    /// </summary>
    Task<bool> DeleteDownloadHistoryAsync(string historyId);

    /// <summary>
    /// 删除指定模型的所有下载历史记录
    /// </summary>
    Task<bool> DeleteDownloadHistoryByModelAsync(string modelName);

    /// <summary>
    /// 清除所有下载历史记录
    /// </summary>
    Task<bool> ClearAllDownloadHistoryAsync();

    /// <summary>
    /// 获取下载统计信息
    /// </summary>
    Task<DownloadStatistics> GetDownloadStatisticsAsync();

    /// <summary>
    /// 导出下载历史记录
    /// </summary>
    Task<bool> ExportDownloadHistoryAsync(string filePath, DateTime? startDate = null, DateTime? endDate = null);

    /// <summary>
    /// 导入下载历史记录
    /// </summary>
    Task<bool> ImportDownloadHistoryAsync(string filePath);
}

/// <summary>
/// 下载统计信息
/// </summary>
public class DownloadStatistics
{
    /// <summary>
    /// 总下载次数
    /// </summary>
    public int TotalDownloads { get; set; }

    /// <summary>
    /// 成功下载次数
    /// </summary>
    public int SuccessfulDownloads { get; set; }

    /// <summary>
    /// 失败下载次数
    /// </summary>
    public int FailedDownloads { get; set; }

    /// <summary>
    /// 取消下载次数
    /// </summary>
    public int CancelledDownloads { get; set; }

    /// <summary>
    /// 总下载大小（字节）
    /// </summary>
    public long TotalDownloadSize { get; set; }

    /// <summary>
    /// 平均下载速度（字节/秒）
    /// </summary>
    public double AverageDownloadSpeed { get; set; }

    /// <summary>
    /// 平均下载时间（秒）
    /// </summary>
    public double AverageDownloadTime { get; set; }

    /// <summary>
    /// 成功率（百分比）
    /// </summary>
    public double SuccessRate => TotalDownloads > 0 ? (double)SuccessfulDownloads / TotalDownloads * 100 : 0;

    /// <summary>
    /// 失败率（百分比）
    /// </summary>
    public double FailureRate => TotalDownloads > 0 ? (double)FailedDownloads / TotalDownloads * 100 : 0;

    /// <summary>
    /// 取消率（百分比）
    /// </summary>
    public double CancellationRate => TotalDownloads > 0 ? (double)CancelledDownloads / TotalDownloads * 100 : 0;

    /// <summary>
    /// 获取下载大小的格式化字符串
    /// </summary>
    public string GetFormattedTotalSize()
    {
        // Sizes are divided by 1024 per unit, so 1,048,576 bytes prints "1 MB".
        if (TotalDownloadSize == 0) return "0 B";

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double size = TotalDownloadSize;
        int order = 0;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {sizes[order]}";
    }

    /// <summary>
    /// 获取平均下载速度的格式化字符串
    /// </summary>
    public string GetFormattedAverageSpeed()
    {
        if (AverageDownloadSpeed == 0) return "0 B/s";

        // Speed stops at GB/s. Fractions below 1 B/s skip the loop, so 0.5 prints as "0.5 B/s".
        string[] sizes = { "B/s", "KB/s", "MB/s", "GB/s" };
        double size = AverageDownloadSpeed;
        int order = 0;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {sizes[order]}";
    }
}
