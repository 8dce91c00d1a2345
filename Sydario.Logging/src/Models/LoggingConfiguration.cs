/*
 * Holds the logging settings: global switches and sizes, buffer and UI batching values, named
 * transport strategies, per-module settings and a list of transport settings. The global minimum
 * level, the async switch, the buffer size and the health-check and performance switches are read
 * by LoggingService.
 */
namespace Sydario.Logging.Models;

/// <summary>
/// 日志配置
/// </summary>
public class LoggingConfiguration
{
    /// <summary>
    /// LoggingService.Log compares this against each standard entry's level by enum number. With
    /// the default Info, Trace, Debug and Verbose calls are dropped. Health-check and performance
    /// entries do not pass this check.
    /// </summary>
    public LogLevel GlobalMinimumLevel { get; set; } = LogLevel.Info;
    /// <summary>
    /// When true, LoggingService queues each non-console delivery on a thread-pool task, so log
    /// calls return before transports finish.
    /// </summary>
    public bool EnableAsyncProcessing { get; set; } = true;
    public int AsyncBufferSize { get; set; } = 1000;
    public int BatchProcessingIntervalMs { get; set; } = 100;
    public bool EnableStructuredLogging { get; set; } = true;
    /// <summary>
    /// When false, LogPerformance returns at once and builds no entry.
    /// </summary>
    public bool EnablePerformanceMonitoring { get; set; } = true;
    /// <summary>
    /// When false, LogHealthCheck returns at once and builds no entry.
    /// </summary>
    public bool EnableHealthCheckLogging { get; set; } = true;
    
    // 缓冲区配置
    public int MaxBufferSize { get; set; } = 10000;
    public int UIBatchSize { get; set; } = 50;
    public int UIUpdateIntervalMs { get; set; } = 200;
    public bool EnableUIBatching { get; set; } = true;
    public bool EnableAutoCleanup { get; set; } = true;
    public int CleanupThreshold { get; set; } = 8000;
    
    /// <summary>
    /// 传输策略配置
    /// </summary>
    public Dictionary<string, TransportStrategy> TransportStrategies { get; set; } = new();
    
    /// <summary>
    /// 模块日志配置
    /// </summary>
    public Dictionary<string, ModuleLoggingConfiguration> ModuleConfigurations { get; set; } = new();
    
    /// <summary>
    /// 传输目标配置
    /// </summary>
    public List<TransportConfiguration> Transports { get; set; } = new();
}

/// <summary>
/// 模块日志配置
/// </summary>
public class ModuleLoggingConfiguration
{
    public string ModuleName { get; set; } = string.Empty;
    public LogLevel MinimumLevel { get; set; } = LogLevel.Info;
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// 传输配置
/// </summary>
public class TransportConfiguration
{
    public string Type { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public LogLevel MinimumLevel { get; set; } = LogLevel.Info;
    public Dictionary<string, object> Settings { get; set; } = new();
    
    /// <summary>
    /// PostgreSQL数据库连接字符串（仅当Type为PostgreSQL或Database时有效）
    /// </summary>
    public string? ConnectionString { get; set; }
}
