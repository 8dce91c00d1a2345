namespace Sydario.Logging.Models;

/// <summary>
/// 日志级别
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// 详细级别 - 比跟踪更细（外部适配器将其映射为 Debug）
    /// </summary>
    Verbose = -1,

    /// <summary>
    /// 跟踪级别 - 详细的调试信息
    /// </summary>
    Trace = 0,
    
    /// <summary>
    /// 调试级别 - 调试信息
    /// </summary>
    Debug = 1,
    
    /// <summary>
    /// 信息级别 - 一般信息
    /// </summary>
    Info = 2,
    
    /// <summary>
    /// 警告级别 - 警告信息
    /// </summary>
    Warning = 3,
    
    /// <summary>
    /// 错误级别 - 错误信息
    /// </summary>
    Error = 4,
    
    /// <summary>
    /// 严重级别 - 致命错误
    /// </summary>
    Critical = 5
}
