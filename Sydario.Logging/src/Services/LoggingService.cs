/*
 * Builds log entries from caller arguments plus context held on the instance (module, operation
 * ID, user ID, metadata), stores each built entry in an in-memory LogBuffer, and then passes it to
 * the registered transports. Standard calls go through the private Log, which applies the global
 * minimum level and formats arguments. Health-check and performance calls build typed entries that
 * only their own configuration switches can suppress. Console transports are written to
 * synchronously in development mode. Other deliveries are synchronous or fire-and-forget according
 * to EnableAsyncProcessing, and transport exceptions are swallowed. Set and metadata calls change
 * the context for every later entry from this instance.
 */
using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;
using Sydario.Logging.Transports;
using Sydario.Logging.Utils;
using Sydario.Logging.Services;

namespace Sydario.Logging.Services;

/// <summary>
/// 日志服务实现
/// </summary>
public class LoggingService : ILoggingService, IDisposable
{
    private readonly List<ILogTransport> _transports = new();
    private readonly LoggingConfiguration _configuration;
    private readonly LogBuffer _logBuffer;
    private readonly bool _isDevelopmentMode;
    
    /// <summary>
    /// Used at start and whenever SetModule gets null or empty.
    /// </summary>
    private readonly string _defaultModule = "Unknown";
    private string _currentModule = string.Empty;
    /// <summary>
    /// Null until set, so entries carry a null OperationId and UserId, which ToText leaves out.
    /// </summary>
    private string _currentOperationId;
    private string _currentUserId;
    /// <summary>
    /// Copied into each new entry, so later AddMetadata or ClearMetadata calls do not change
    /// entries already built.
    /// </summary>
    private readonly Dictionary<string, object> _currentMetadata = new();

    /// <summary>
    /// A null configuration falls back to defaults. Development mode is checked only once here, so
    /// later changes to the environment have no effect on this instance.
    /// </summary>
    public LoggingService(LoggingConfiguration configuration)
    {
        _configuration = configuration ?? new LoggingConfiguration();
        _currentModule = _defaultModule;
        _logBuffer = new LogBuffer(_configuration.MaxBufferSize);
        _isDevelopmentMode = IsDevelopmentMode();
    }

    /// <summary>
    /// 添加传输目标
    /// </summary>
    public void AddTransport(ILogTransport transport)
    {
        // A null transport is ignored, and so is a transport already in the list by Equals.
        // Transports are called in the order they were added.
        if (transport != null && !_transports.Contains(transport))
        {
            _transports.Add(transport);
        }
    }

    /// <summary>
    /// 记录普通日志消息
    /// </summary>
    public void Log(string message)
    {
        // A message with no arguments is logged at Info.
        Log(LogLevel.Info, LogCategory.Standard, message, Array.Empty<object>());
    }

    /// <summary>
    /// 记录跟踪级别日志
    /// </summary>
    public void LogTrace(string message, params object[] args)
    {
        Log(LogLevel.Trace, LogCategory.Standard, message, args);
    }

    /// <summary>
    /// 记录调试级别日志
    /// </summary>
    public void LogDebug(string message, params object[] args)
    {
        Log(LogLevel.Debug, LogCategory.Standard, message, args);
    }

    /// <summary>
    /// 记录信息级别日志
    /// </summary>
    public void LogInfo(string message, params object[] args)
    {
        Log(LogLevel.Info, LogCategory.Standard, message, args);
    }

    /// <summary>
    /// 记录警告级别日志
    /// </summary>
    public void LogWarning(string message, params object[] args)
    {
        Log(LogLevel.Warning, LogCategory.Standard, message, args);
    }

    /// <summary>
    /// 记录错误级别日志
    /// </summary>
    public void LogError(string message, params object[] args)
    {
        Log(LogLevel.Error, LogCategory.Standard, message, args);
    }

    /// <summary>
    /// 记录异常
    /// </summary>
    public void LogError(Exception exception, string message, params object[] args)
    {
        // The exception rides on the entry. The message is formatted the same way as without it.
        Log(LogLevel.Error, LogCategory.Standard, message, args, exception);
    }

    /// <summary>
    /// 记录严重错误级别日志
    /// </summary>
    public void LogCritical(string message, params object[] args)
    {
        Log(LogLevel.Critical, LogCategory.Standard, message, args);
    }

    /// <summary>
    /// 记录严重异常
    /// </summary>
    public void LogCritical(Exception exception, string message, params object[] args)
    {
        Log(LogLevel.Critical, LogCategory.Standard, message, args, exception);
    }

    /// <summary>
    /// 记录健康检查结果
    /// </summary>
    public void LogHealthCheck(string serviceName, string checkType, bool isHealthy, TimeSpan duration, string details = "", Dictionary<string, object>? metrics = null)
    {
        // Health-check entries bypass GlobalMinimumLevel. They are Info when healthy and Warning
        // otherwise, so only this switch can suppress them.
        if (!_configuration.EnableHealthCheckLogging)
            return;

        var entry = new HealthCheckLogEntry
        {
            Level = isHealthy ? LogLevel.Info : LogLevel.Warning,
            ServiceName = serviceName,
            CheckType = checkType,
            IsHealthy = isHealthy,
            Duration = duration,
            Details = details,
            Module = _currentModule,
            OperationId = _currentOperationId,
            UserId = _currentUserId,
            Metadata = new Dictionary<string, object>(_currentMetadata)
        };

        // Metrics are copied key by key into the entry's own dictionary, so the caller's
        // dictionary is not kept.
        if (metrics != null)
        {
            foreach (var metric in metrics)
            {
                entry.Metrics[metric.Key] = metric.Value;
            }
        }

        TransportLogEntry(entry);
    }

    /// <summary>
    /// 记录性能日志
    /// </summary>
    public void LogPerformance(string operationName, TimeSpan duration, bool isSuccess, Dictionary<string, object>? metrics = null, Dictionary<string, object>? resourceUsage = null)
    {
        // Like health checks, performance entries bypass GlobalMinimumLevel. A failed operation is
        // logged as Warning.
        if (!_configuration.EnablePerformanceMonitoring)
            return;

        var entry = new PerformanceLogEntry
        {
            Level = isSuccess ? LogLevel.Info : LogLevel.Warning,
            OperationName = operationName,
            Duration = duration,
            IsSuccess = isSuccess,
            Module = _currentModule,
            OperationId = _currentOperationId,
            UserId = _currentUserId,
            Metadata = new Dictionary<string, object>(_currentMetadata)
        };

        if (metrics != null)
        {
            foreach (var metric in metrics)
            {
                entry.Metrics[metric.Key] = metric.Value;
            }
        }

        if (resourceUsage != null)
        {
            foreach (var resource in resourceUsage)
            {
                entry.ResourceUsage[resource.Key] = resource.Value;
            }
        }

        TransportLogEntry(entry);
    }

    /// <summary>
    /// 设置模块
    /// </summary>
    public void SetModule(string moduleName)
    {
        // Null or empty resets the module to "Unknown" instead of storing an empty name.
        _currentModule = string.IsNullOrEmpty(moduleName) ? _defaultModule : moduleName;
    }

    /// <summary>
    /// 设置操作ID
    /// </summary>
    public void SetOperationId(string operationId)
    {
        // Not checked, so passing null clears the ID for later entries.
        _currentOperationId = operationId;
    }

    /// <summary>
    /// 设置用户ID
    /// </summary>
    public void SetUserId(string userId)
    {
        _currentUserId = userId;
    }

    /// <summary>
    /// 添加元数据
    /// </summary>
    public void AddMetadata(string key, object value)
    {
        // A null or empty key is ignored, and an existing key is overwritten.
        if (!string.IsNullOrEmpty(key))
        {
            _currentMetadata[key] = value;
        }
    }

    /// <summary>
    /// 清除元数据
    /// </summary>
    public void ClearMetadata()
    {
        _currentMetadata.Clear();
    }

    /// <summary>
    /// 获取日志历史
    /// </summary>
    public List<LogEntry> GetLogHistory()
    {
        // The buffer gets every entry that passes the level check, even when no transports are
        // registered.
        return _logBuffer.GetAllLogs();
    }

    /// <summary>
    /// 清除日志历史
    /// </summary>
    public void ClearLogHistory()
    {
        _logBuffer.Clear();
    }

    #region 私有方法
    
    /// <summary>
    /// The level is compared by enum number, so Verbose (-1) passes only when the global minimum is
    /// Verbose.
    /// </summary>
    private void Log(LogLevel level, LogCategory category, string message, object?[] args, Exception? exception = null)
    {
        if (level < _configuration.GlobalMinimumLevel)
            return;

        // 格式化消息
        var formattedMessage = args.Length > 0 ? SafeStringFormatter.Format(message, args) : message;

        // The entry is stamped with the module, IDs and a metadata copy as they are at this
        // moment, not when a transport later writes it.
        var entry = new LogEntry
        {
            Level = level,
            Category = category,
            Message = formattedMessage,
            Module = _currentModule,
            OperationId = _currentOperationId,
            UserId = _currentUserId,
            Exception = exception,
            Metadata = new Dictionary<string, object>(_currentMetadata)
        };

        TransportLogEntry(entry);
    }

    private void TransportLogEntry(LogEntry entry)
    {
        // 添加到缓冲区 (使用高性能缓冲区，无需额外延迟)
        _logBuffer.Add(entry);

        // 如果没有配置任何传输器，则不处理
        if (_transports.Count == 0)
            return;

        // 在开发环境下强制使用同步输出到控制台，确保能看到日志
        if (_isDevelopmentMode)
        {
            // 先处理控制台传输器（同步输出）
            foreach (var consoleTransport in _transports.OfType<ConsoleLogTransport>())
            {
                try
                {
                    // Console transports are written to synchronously in development mode. Outside
                    // it, they are handled together with the other transports.
                    consoleTransport.Transport(entry);
                }
                catch (Exception)
                {
                    // 静默处理传输错误
                }
            }
        }

        // 处理其他传输器
        foreach (var transport in _transports.Where(t => !_isDevelopmentMode || !(t is ConsoleLogTransport)).ToList())
        {
            // The transport list is copied with ToList before the loop. In async mode every task
            // captures the same entry object, so all transports share one instance.
            try
            {
                // 根据配置决定是否异步处理
                if (_configuration.EnableAsyncProcessing)
                {
                    // 异步传输
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            transport.Transport(entry);
                        }
                        catch (Exception)
                        {
                            // 静默处理传输错误
                        }
                    });
                }
                else
                {
                    // 同步传输
                    transport.Transport(entry);
                }
            }
            catch (Exception)
            {
                // 静默处理传输错误
            }
        }
    }

    /// <summary>
    /// True when either environment variable equals "Development" exactly, with case counted, or
    /// when a debugger is attached.
    /// </summary>
    private bool IsDevelopmentMode()
    {
        var env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        return env == "Development" 
               || Environment.GetEnvironmentVariable("SYDARIO_ENV") == "Development"
               || System.Diagnostics.Debugger.IsAttached;
    }

    /// <summary>
    /// This flushes and then disposes every transport, even those the caller added. Tasks that are
    /// still queued may run against transports that have already been disposed.
    /// </summary>
    public void Dispose()
    {
        // Each transport is flushed before it is disposed. An exception in either step skips only
        // the rest of that transport.
        foreach (var transport in _transports)
        {
            try
            {
                transport.Flush();
                transport.Dispose();
            }
            catch
            {
                // 静默处理释放错误
            }
        }
        // With the list empty, later log calls fill the buffer only, because TransportLogEntry
        // returns when there are no transports.
        _transports.Clear();
    }
    
    #endregion
}
