using Sydario.Logging.Models;

namespace Sydario.Logging.Interfaces;

/// <summary>
/// 日志统计信息 - 用于管理界面展示
/// </summary>
public class LogStatistics
{
    /// <summary>
    /// 总日志数量
    /// </summary>
    public int TotalLogs { get; set; }
    
    /// <summary>
    /// 错误日志数量
    /// </summary>
    public int ErrorCount { get; set; }
    
    /// <summary>
    /// 警告日志数量
    /// </summary>
    public int WarningCount { get; set; }
    
    /// <summary>
    /// 信息日志数量
    /// </summary>
    public int InfoCount { get; set; }
    
    /// <summary>
    /// 调试日志数量
    /// </summary>
    public int DebugCount { get; set; }
    
    /// <summary>
    /// 最早日志时间
    /// </summary>
    public DateTime? FirstLogTime { get; set; }
    
    /// <summary>
    /// 最新日志时间
    /// </summary>
    public DateTime? LastLogTime { get; set; }
    
    /// <summary>
    /// 按模块分组的统计
    /// </summary>
    public Dictionary<string, int> ModuleCounts { get; set; } = new();
    
    /// <summary>
    /// 按级别分组的统计
    /// </summary>
    public Dictionary<LogLevel, int> LevelCounts { get; set; } = new();
}
