/*
 * Adapts the WslContainerd logger interface onto the app's ILoggingService and filters each call
 * through a LoggingConfiguration before forwarding it. Each Log* method first asks IsEnabled.
 * IsEnabled maps the WslContainerd level to the app's LogLevel, then checks the global minimum,
 * the minimum for this adapter's module and the transports, in that order. Messages with arguments
 * are formatted by SafeStringFormatter before being passed on. Any exception during formatting or
 * logging is swallowed, so the caller never sees it.
 */
using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;
using WslContainerd.Logging.Abstractions;
using Sydario.Logging.Utils;

namespace Sydario.App.DependencyInjection;

/// <summary>
/// 改进的 Logging 适配器
/// 减少不必要的过滤，让日志记录更灵活
/// </summary>
public class ImprovedLoggingAdapter : IWslContainerdLogger
{
    /// <summary>
    /// Target of every entry; the constructor rejects null, so later calls need no check.
    /// </summary>
    private readonly ILoggingService _loggingService;
    /// <summary>
    /// Module name handed to the service at construction and used as the key into
    /// ModuleConfigurations in IsEnabled.
    /// </summary>
    private readonly string _moduleName;
    /// <summary>
    /// Filtering rules; when no config is passed a default LoggingConfiguration is created, so
    /// IsEnabled never sees a null config.
    /// </summary>
    private readonly LoggingConfiguration _config;
    
    public ImprovedLoggingAdapter(
        ILoggingService loggingService, 
        string moduleName = "SydarioApp",
        LoggingConfiguration? config = null)
    {
        _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
        _moduleName = moduleName;
        _config = config ?? new LoggingConfiguration();
        
        // SetModule is called only here, once, so entries from this adapter carry whatever module
        // the service holds when they are written; SydarioLoggingAdapter instead sets it before
        // every entry.
        _loggingService.SetModule(_moduleName);
    }
    
    #region 日志级别映射
    
    /// <summary>
    /// Converts the interface level into the app's LogLevel for comparison in IsEnabled; any value
    /// outside the five named ones falls back to Info, so an unknown level is filtered as if it
    /// were Information.
    /// </summary>
    private static LogLevel MapLogLevel(WslContainerdLogLevel coreLevel)
    {
        return coreLevel switch
        {
            WslContainerdLogLevel.Debug => LogLevel.Debug,
            WslContainerdLogLevel.Information => LogLevel.Info,
            WslContainerdLogLevel.Warning => LogLevel.Warning,
            WslContainerdLogLevel.Error => LogLevel.Error,
            WslContainerdLogLevel.Critical => LogLevel.Critical,
            _ => LogLevel.Info
        };
    }
    
    /// <summary>
    /// Because Verbose and Debug both become Debug here, mapping Verbose to the core level and back
    /// through MapLogLevel yields Debug, not Verbose.
    /// </summary>
    private static WslContainerdLogLevel MapToCoreLogLevel(LogLevel loggingLevel)
    {
        return loggingLevel switch
        {
            LogLevel.Debug => WslContainerdLogLevel.Debug,
            LogLevel.Verbose => WslContainerdLogLevel.Debug, // Verbose -> Debug
            LogLevel.Info => WslContainerdLogLevel.Information,
            LogLevel.Warning => WslContainerdLogLevel.Warning,
            LogLevel.Error => WslContainerdLogLevel.Error,
            LogLevel.Critical => WslContainerdLogLevel.Critical,
            _ => WslContainerdLogLevel.Information
        };
    }
    
    #endregion
    
    #region IWslContainerdLogger 接口实现
    
    /// <summary>
    /// 记录调试信息
    /// </summary>
    public void LogDebug(string message, params object[] args)
    {
        // Checking before formatting means a disabled level costs neither formatting work nor a
        // call to the service.
        if (!IsEnabled(WslContainerdLogLevel.Debug)) return;
        
        // The whole formatting and forwarding step is inside the try; if SafeStringFormatter or
        // the service throws, the entry is dropped silently instead of reaching the caller.
        try
        {
            // 使用安全格式化处理器处理参数
            if (args != null && args.Length > 0)
            {
                // Reached only when args is non-null and non-empty; a null args (an explicit null
                // passed for the params array) or an empty one logs the message unchanged, braces
                // included.
                var formattedMessage = SafeStringFormatter.Format(message, args);
                _loggingService.LogDebug(formattedMessage);
            }
            else
            {
                _loggingService.LogDebug(message);
            }
        }
        catch (Exception)
        {
            // 忽略记录失败，避免影响主程序
        }
    }
    
    /// <summary>
    /// 记录一般信息
    /// </summary>
    public void LogInformation(string message, params object[] args)
    {
        // Same sequence as LogDebug; the interface's Information level goes to the service's
        // LogInfo method.
        if (!IsEnabled(WslContainerdLogLevel.Information)) return;
        
        try
        {
            if (args != null && args.Length > 0)
            {
                var formattedMessage = SafeStringFormatter.Format(message, args);
                _loggingService.LogInfo(formattedMessage);
            }
            else
            {
                _loggingService.LogInfo(message);
            }
        }
        catch (Exception)
        {
            // 忽略记录失败，避免影响主程序
        }
    }
    
    /// <summary>
    /// 记录警告信息
    /// </summary>
    public void LogWarning(string message, params object[] args)
    {
        if (!IsEnabled(WslContainerdLogLevel.Warning)) return;
        
        try
        {
            if (args != null && args.Length > 0)
            {
                var formattedMessage = SafeStringFormatter.Format(message, args);
                _loggingService.LogWarning(formattedMessage);
            }
            else
            {
                _loggingService.LogWarning(message);
            }
        }
        catch (Exception)
        {
            // 忽略记录失败，避免影响主程序
        }
    }
    
    /// <summary>
    /// 记录错误信息
    /// </summary>
    public void LogError(string message, params object[] args)
    {
        if (!IsEnabled(WslContainerdLogLevel.Error)) return;
        
        try
        {
            if (args != null && args.Length > 0)
            {
                var formattedMessage = SafeStringFormatter.Format(message, args);
                _loggingService.LogError(formattedMessage);
            }
            else
            {
                _loggingService.LogError(message);
            }
        }
        catch (Exception)
        {
            // 忽略记录失败，避免影响主程序
        }
    }

    /// <summary>
    /// 记录带异常的错误信息
    /// </summary>
    public void LogError(Exception exception, string message, params object[] args)
    {
        // The exception object is handed to the service separately and only the message text is
        // formatted, so the exception's details are not flattened into the string.
        if (!IsEnabled(WslContainerdLogLevel.Error)) return;
        
        try
        {
            // 优先传递异常对象，只格式化消息部分
            if (args != null && args.Length > 0)
            {
                var formattedMessage = SafeStringFormatter.Format(message, args);
                _loggingService.LogError(exception, formattedMessage);
            }
            else
            {
                _loggingService.LogError(exception, message);
            }
        }
        catch (Exception)
        {
            // 忽略记录失败，避免影响主程序
        }
    }
    
    /// <summary>
    /// 记录严重错误信息
    /// </summary>
    public void LogCritical(string message, params object[] args)
    {
        if (!IsEnabled(WslContainerdLogLevel.Critical)) return;
        
        try
        {
            if (args != null && args.Length > 0)
            {
                var formattedMessage = SafeStringFormatter.Format(message, args);
                _loggingService.LogCritical(formattedMessage);
            }
            else
            {
                _loggingService.LogCritical(message);
            }
        }
        catch (Exception)
        {
            // 忽略记录失败，避免影响主程序
        }
    }
    
    /// <summary>
    /// 记录带异常的严重错误信息
    /// </summary>
    public void LogCritical(Exception exception, string message, params object[] args)
    {
        if (!IsEnabled(WslContainerdLogLevel.Critical)) return;
        
        try
        {
            // 优先传递异常对象，只格式化消息部分
            if (args != null && args.Length > 0)
            {
                var formattedMessage = SafeStringFormatter.Format(message, args);
                _loggingService.LogCritical(exception, formattedMessage);
            }
            else
            {
                _loggingService.LogCritical(exception, message);
            }
        }
        catch (Exception)
        {
            // 忽略记录失败，避免影响主程序
        }
    }
    
    /// <summary>
    /// 检查指定级别的日志是否启用
    /// </summary>
    public bool IsEnabled(WslContainerdLogLevel level)
    {
        // Any exception thrown by the checks below makes the method return true, so a lookup
        // failure leans toward logging rather than silence.
        try
        {
            // The checks compare LogLevel values with < and >=, so they depend on the enum's
            // declared order; for example, with GlobalMinimumLevel Info, Debug returns false at
            // the first check while Warning goes on to the module check.
            var loggingLevel = MapLogLevel(level);
            
            // 检查全局最小级别
            if (loggingLevel < _config.GlobalMinimumLevel) return false;
            
            // 检查模块级别配置
            if (_config.ModuleConfigurations != null && 
                _config.ModuleConfigurations.TryGetValue(_moduleName, out var moduleConfig))
            {
                // A module entry can only raise the bar above the global minimum, never lower it,
                // because the global check has already run.
                if (loggingLevel < moduleConfig.MinimumLevel) return false;
            }
            
            // 检查传输配置
            if (_config.Transports != null)
            {
                // Once Transports is non-null it decides the result: a level is enabled only if at
                // least one enabled transport accepts it, so an empty list disables every level.
                // Example: transports with minimums Error (enabled) and Debug (disabled) let Error
                // and Critical through but not Warning.
                var hasEnabledTransport = _config.Transports.Any(t => 
                    t.IsEnabled && loggingLevel >= t.MinimumLevel);
                return hasEnabledTransport;
            }
            
            // 如果没有配置限制，默认启用
            return true;
        }
        catch (Exception)
        {
            // 如果检查失败，默认启用日志记录
            return true;
        }
    }
    
    #endregion
    
    #region 扩展属性
    
    /// <summary>
    /// 获取模块名称
    /// </summary>
    public string ModuleName => _moduleName;
    
    /// <summary>
    /// 获取当前配置
    /// </summary>
    public LoggingConfiguration Configuration => _config;
    
    /// <summary>
    /// 更新日志配置
    /// </summary>
    public void UpdateConfiguration(LoggingConfiguration newConfig)
    {
        // 目前暂时不支持动态更新，需要重新创建实例
    }
    
    #endregion
}
