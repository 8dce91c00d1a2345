using System.Text.Json;

namespace Sydario.Logging.Models;

/// <summary>
/// 日志条目
/// </summary>
public class LogEntry
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public LogLevel Level { get; set; }
    
    /// <summary>
    /// 日志类别
    /// </summary>
    public LogCategory Category { get; set; }
    
    /// <summary>
    /// 日志消息
    /// </summary>
    public string Message { get; set; } = string.Empty;
    
    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    
    /// <summary>
    /// 模块名称
    /// </summary>
    public string Module { get; set; } = string.Empty;
    
    /// <summary>
    /// 操作ID
    /// </summary>
    public string? OperationId { get; set; }
    
    /// <summary>
    /// 用户ID
    /// </summary>
    public string? UserId { get; set; }
    
    /// <summary>
    /// 异常信息
    /// </summary>
    public Exception? Exception { get; set; }
    
    /// <summary>
    /// 附加数据
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();

    /// <summary>
    /// 转换为文本格式
    /// </summary>
    public virtual string ToText()
    {
        // Timestamp defaults to local time, not UTC, so it differs from the UTC cutoffs used in
        // cleanup.
        var result = $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level}] [{Category}] {Module}: {Message}";
        
        if (!string.IsNullOrEmpty(OperationId))
            result += $" | OperationId: {OperationId}";
            
        if (!string.IsNullOrEmpty(UserId))
            result += $" | UserId: {UserId}";
            
        if (Exception != null)
            result += $" | Exception: {Exception.Message}";
            
        return result;
    }
    
    /// <summary>
    /// 转换为JSON格式
    /// </summary>
    public string ToJson()
    {
        // A new options object is built on every call. Exception and Metadata values are
        // serialized as they are, so anything inside them that cannot be serialized will throw.
        return JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }
}
