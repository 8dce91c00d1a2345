/*
 * Keeps an in-memory copy of the log history fetched from the logging service, plus a filtered
 * view built from it. The full list is fetched at construction and on ReloadLogs, and both reset
 * the view to every entry, so filters must be applied again after a reload. ApplyFilters rebuilds
 * the view from the full list. Counting, retrieval and export read the view, while statistics read
 * both lists. Clearing goes through the service first and then empties both local lists.
 */
using System.Text.Json;
using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;
using Sydario.Logging.Utils;

namespace Sydario.Logging.Managers;

/// <summary>
/// 日志历史管理器 - 集中管理日志历史的加载、过滤和导出操作
/// </summary>
public class LogHistoryManager
{
    private readonly ILoggingService _loggingService;
    /// <summary>
    /// Replaced on every load with whatever list GetLogHistory returns.
    /// </summary>
    private List<LogEntry> _allLogs = new();
    /// <summary>
    /// Always a different list instance from _allLogs, so rebuilding or clearing it leaves the full
    /// history untouched.
    /// </summary>
    private List<LogEntry> _filteredLogs = new();

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="loggingService">日志服务</param>
    public LogHistoryManager(ILoggingService loggingService)
    {
        _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
        // Loads at once, so a failing service call throws out of the constructor.
        LoadAllLogs();
    }

    /// <summary>
    /// 加载所有日志
    /// </summary>
    public void ReloadLogs()
    {
        LoadAllLogs();
    }

    /// <summary>
    /// 按条件过滤日志
    /// </summary>
    /// <param name="fromDate">起始时间</param>
    /// <param name="toDate">结束时间</param>
    /// <param name="level">日志级别（最低级别）</param>
    /// <param name="category">日志类别</param>
    /// <param name="searchText">搜索文本</param>
    public void ApplyFilters(DateTime? fromDate, DateTime? toDate, LogLevel? level, 
        LogCategory? category, string? searchText)
    {
        // Each non-null argument narrows the result, and level acts as a minimum by enum order.
        // With all arguments null or empty, the view is a copy of every entry.
        _filteredLogs = _allLogs
            .Where(log => 
            {
                // 时间过滤
                if (fromDate.HasValue && log.Timestamp < fromDate.Value)
                    return false;
                
                // Both time bounds are inclusive: an entry stamped exactly at fromDate or toDate
                // is kept.
                if (toDate.HasValue && log.Timestamp > toDate.Value)
                    return false;

                // 级别过滤（选择更高级别时，显示该级别及更高级别的日志）
                if (level.HasValue && log.Level < level.Value)
                    return false;

                // 类别过滤
                if (category.HasValue && log.Category != category.Value)
                    return false;

                // 文本搜索（在消息和模块名称中搜索）
                if (!string.IsNullOrEmpty(searchText))
                {
                    // Case-insensitive match on Message or Module. A search for "db" keeps an
                    // entry whose module is "DbWriter", even if its message lacks the text.
                    var searchContent = log.Message.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                                       log.Module.Contains(searchText, StringComparison.OrdinalIgnoreCase);
                    if (!searchContent)
                        return false;
                }

                return true;
            })
            .ToList();
    }

    /// <summary>
    /// 获取过滤后的日志数量
    /// </summary>
    /// <returns>过滤后的日志数量</returns>
    public int GetFilteredLogCount()
    {
        return _filteredLogs.Count;
    }

    /// <summary>
    /// 获取全部日志数量
    /// </summary>
    /// <returns>全部日志数量</returns>
    public int GetTotalLogCount()
    {
        return _allLogs.Count;
    }

    /// <summary>
    /// 获取过滤后的日志列表
    /// </summary>
    /// <returns>过滤后的日志列表</returns>
    public List<LogEntry> GetFilteredLogs()
    {
        // Returns a copy so callers cannot change the view; the entries themselves are shared.
        return new List<LogEntry>(_filteredLogs);
    }

    /// <summary>
    /// 导出过滤后的日志
    /// </summary>
    /// <param name="filePath">导出文件路径</param>
    /// <param name="format">导出格式 (json, csv, txt)</param>
    /// <returns>是否导出成功</returns>
    public bool ExportLogs(string filePath, string format = "json")
    {
        try
        {
            // Matched ignoring case. "txt" and any unrecognised value both produce plain text.
            string content = format.ToLower() switch
            {
                "json" => ExportToJson(),
                "csv" => ExportToCsv(),
                "txt" => ExportToText(),
                _ => ExportToText()
            };

            File.WriteAllText(filePath, content);
            return true;
        }
        catch (Exception)
        {
            // Any exception, from formatting or from writing, turns into false.
            return false;
        }
    }

    /// <summary>
    /// 清空所有日志历史记录
    /// </summary>
    public bool ClearAllLogs()
    {
        try
        {
            // The service is cleared first. If that throws, the local lists keep their entries and
            // the method returns false.
            _loggingService.ClearLogHistory();
            _allLogs.Clear();
            _filteredLogs.Clear();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 获取日志统计信息
    /// </summary>
    /// <returns>统计信息</returns>
    public Dictionary<string, object> GetLogStatistics()
    {
        // Oldest and newest are just the first and last list items, so they are the real extremes
        // only when history comes back in time order.
        var stats = new Dictionary<string, object>
        {
            ["TotalLogs"] = _allLogs.Count,
            ["FilteredLogs"] = _filteredLogs.Count,
            ["OldestLog"] = _allLogs.Count > 0 ? _allLogs.First().Timestamp : (DateTime?)null,
            ["NewestLog"] = _allLogs.Count > 0 ? _allLogs.Last().Timestamp : (DateTime?)null
        };

        // With no entries, the three breakdown keys below are absent rather than empty.
        if (_allLogs.Count > 0)
        {
            // 按级别统计
            var levelStats = new Dictionary<string, int>();
            // 按类别统计
            var categoryStats = new Dictionary<string, int>();
            // 按模块统计
            var moduleStats = new Dictionary<string, int>();

            // OfType drops null items before grouping.
            var allLogs = _allLogs.OfType<LogEntry>().ToList();
            // Group keys are enum names as strings, so three Error entries and one Info entry give
            // Error=3 and Info=1.
            levelStats = allLogs.GroupBy(l => l.Level).ToDictionary(g => g.Key.ToString(), g => g.Count());
            categoryStats = allLogs.GroupBy(l => l.Category).ToDictionary(g => g.Key.ToString(), g => g.Count());
            moduleStats = allLogs.GroupBy(l => l.Module).ToDictionary(g => g.Key, g => g.Count());

            stats["LogLevels"] = levelStats;
            stats["LogCategories"] = categoryStats;
            stats["Modules"] = moduleStats;
        }

        return stats;
    }

    /// <summary>
    /// 加载所有日志
    /// </summary>
    private void LoadAllLogs()
    {
        // Loading resets the view, which discards any earlier ApplyFilters result.
        _allLogs = _loggingService.GetLogHistory();
        // 不在加载时应用过滤，保持所有原始数据
        _filteredLogs = new List<LogEntry>(_allLogs);
    }

    /// <summary>
    /// 导出为JSON格式
    /// </summary>
    /// <returns>JSON字符串</returns>
    private string ExportToJson()
    {
        // Entries are written as objects, so a derived entry keeps its own fields.
        return JsonSerializer.Serialize(_filteredLogs.Cast<object>(), new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new ExceptionJsonConverter() }
        });
    }

    /// <summary>
    /// 导出为CSV格式
    /// </summary>
    /// <returns>CSV字符串</returns>
    private string ExportToCsv()
    {
        // An empty view gives an empty string with no header row.
        if (_filteredLogs.Count == 0) return string.Empty;

        var lines = new List<string>();
        
        // CSV头
        lines.Add("Timestamp,Level,Category,Module,Message,OperationId,UserId");
        
        // 数据行
        foreach (var log in _filteredLogs)
        {
            var line = $"{log.Timestamp:yyyy-MM-dd HH:mm:ss.fff}," +
                      $"{log.Level}," +
                      $"{log.Category}," +
                      $"{log.Module}," +
                      $"\"{log.Message.Replace("\"", "\"\"")}\"," + // 转义双引号
                      $"{log.OperationId ?? ""}," +
                      $"{log.UserId ?? ""}";
            lines.Add(line);
        }
        
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// 导出为纯文本格式
    /// </summary>
    /// <returns>文本字符串</returns>
    private string ExportToText()
    {
        // One line per filtered entry from ToText, joined with the platform newline.
        return string.Join(Environment.NewLine, _filteredLogs.Select(l => l.ToText()));
    }
}
