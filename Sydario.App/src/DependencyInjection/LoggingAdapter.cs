/*
 * Provides SydarioLoggingAdapter, an IWslContainerdLogger that forwards every call to
 * ILoggingService without filtering, and LoggingFactory, which hands out one such adapter per
 * named module. Before each entry the adapter calls SetModule with its own name, so the service
 * holds this adapter's module at the moment the entry is written. Messages with arguments go
 * through SafeStringFormatter. If anything in the try block throws, the catch logs the raw,
 * unformatted message again outside any try, so a failure in that second call does reach the
 * caller.
 */
using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;
using WslContainerd.Logging.Abstractions;
using Sydario.Logging.Utils;

namespace Sydario.App.DependencyInjection;

/// <summary>
/// Sydario Logging系统到WslContainerd.Logging.Abstractions.IWslContainerdLogger的适配器
/// 将EvoluxApp.Logging系统适配到WslContainerd的日志接口，不进行过滤，全部记录
/// </summary>
public class SydarioLoggingAdapter : IWslContainerdLogger
{
    /// <summary>
    /// Target of every entry; never null after construction.
    /// </summary>
    private readonly ILoggingService _loggingService;
    /// <summary>
    /// Applied with SetModule before each entry rather than once, so the service carries this name
    /// when the entry is written, whatever another caller set before.
    /// </summary>
    private readonly string _moduleName;
    
    public SydarioLoggingAdapter(ILoggingService loggingService, string moduleName = "SydarioApp")
    {
        _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
        _moduleName = moduleName;
    }
    
    /// <summary>
    /// 记录调试信息
    /// </summary>
    public void LogDebug(string message, params object[] args)
    {
        // SetModule sits inside the try, so if it throws, the catch still logs the raw message,
        // with no second SetModule call.
        try
        {
            _loggingService.SetModule(_moduleName);
            
            // 使用安全的格式化处理
            if (args != null && args.Length > 0)
            {
                // Formatting happens only for a non-null, non-empty args array; otherwise the
                // message is logged as given, braces included.
                var formattedMessage = SafeStringFormatter.Format(message, args);
                _loggingService.LogDebug(formattedMessage);
            }
            else
            {
                // The fallback in the catch block runs outside any try, so an exception from the
                // service there propagates to the caller, unlike in ImprovedLoggingAdapter.
                _loggingService.LogDebug(message);
            }
        }
        catch (Exception)
        {
            // 格式化失败时，直接记录原始消息
            _loggingService.LogDebug(message);
        }
    }
    
    /// <summary>
    /// 记录一般信息
    /// </summary>
    public void LogInformation(string message, params object[] args)
    {
        // Same sequence as LogDebug; the interface's Information level goes to the service's
        // LogInfo.
        try
        {
            _loggingService.SetModule(_moduleName);
            
            // 使用安全的格式化处理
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
            // 格式化失败时，直接记录原始消息
            _loggingService.LogInfo(message);
        }
    }
    
    /// <summary>
    /// 记录警告信息
    /// </summary>
    public void LogWarning(string message, params object[] args)
    {
        try
        {
            _loggingService.SetModule(_moduleName);
            
            // 使用安全的格式化处理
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
            // 格式化失败时，直接记录原始消息
            _loggingService.LogWarning(message);
        }
    }
    
    /// <summary>
    /// 记录错误信息
    /// </summary>
    public void LogError(string message, params object[] args)
    {
        try
        {
            _loggingService.SetModule(_moduleName);
            
            // 使用安全的格式化处理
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
            // 格式化失败时，直接记录原始消息
            _loggingService.LogError(message);
        }
    }

    /// <summary>
    /// 记录带异常的错误信息
    /// </summary>
    public void LogError(Exception exception, string message, params object[] args)
    {
        try
        {
            _loggingService.SetModule(_moduleName);
            
            // 优先传递异常对象，只格式化消息部分
            if (args != null && args.Length > 0)
            {
                // The exception object is passed to the service separately in both the normal path
                // and the fallback, so it is recorded even when the message cannot be formatted.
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
            // 格式化失败时，直接记录原始消息
            _loggingService.LogError(exception, message);
        }
    }
    
    /// <summary>
    /// 记录严重错误信息
    /// </summary>
    public void LogCritical(string message, params object[] args)
    {
        try
        {
            _loggingService.SetModule(_moduleName);
            
            // 使用安全的格式化处理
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
            // 格式化失败时，直接记录原始消息
            _loggingService.LogCritical(message);
        }
    }
    
    /// <summary>
    /// 记录带异常的严重错误信息
    /// </summary>
    public void LogCritical(Exception exception, string message, params object[] args)
    {
        try
        {
            _loggingService.SetModule(_moduleName);
            
            // 优先传递异常对象，只格式化消息部分
            if (args != null && args.Length > 0)
            {
                // Only this overload nests a try: a FormatException from formatting or logging
                // records the raw template with its arguments appended. For example, "x {0}" with
                // args 5 and "a" becomes "x {0} [参数: 5, a]", and a null argument joins as an empty
                // string. Other exceptions fall to the outer catch, which logs the raw message.
                try
                {
                    var formattedMessage = SafeStringFormatter.Format(message, args);
                    _loggingService.LogCritical(exception, formattedMessage);
                }
                catch (FormatException)
                {
                    // 格式化异常时，记录原始消息和参数
                    _loggingService.LogCritical(exception, 
                        message + " [参数: " + string.Join(", ", args) + "]");
                }
            }
            else
            {
                _loggingService.LogCritical(exception, message);
            }
        }
        catch (Exception)
        {
            // 记录失败时，直接记录原始消息
            _loggingService.LogCritical(exception, message);
        }
    }
    
    /// <summary>
    /// 检查指定级别的日志是否启用（始终返回true，不过滤任何日志）
    /// </summary>
    public bool IsEnabled(WslContainerdLogLevel level)
    {
        // 不过滤任何日志级别，全部记录
        return true;
    }
}

/// <summary>
/// 日志工厂，用于创建适配器实例
/// </summary>
public class LoggingFactory
{
    /// <summary>
    /// The one service given to every adapter this factory creates.
    /// </summary>
    private readonly ILoggingService _loggingService;
    
    public LoggingFactory(ILoggingService loggingService)
    {
        _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
    }
    
    /// <summary>
    /// 创建指定模块的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateLogger(string moduleName)
    {
        // Every factory method returns a new unfiltered SydarioLoggingAdapter; nothing is cached,
        // so each call gives a separate instance.
        return new SydarioLoggingAdapter(_loggingService, moduleName);
    }
    
    /// <summary>
    /// 创建容器运行时的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateContainerRuntimeLogger()
    {
        // Yields the same module name, "WslContainerd", as CreateWslContainerdLogger, which builds
        // its adapter directly instead of through CreateLogger; the two results behave
        // identically.
        return CreateLogger("WslContainerd");
    }
    
    /// <summary>
    /// 创建WslContainerd的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateWslContainerdLogger()
    {
        return new SydarioLoggingAdapter(_loggingService, "WslContainerd");
    }
    
    /// <summary>
    /// 创建Ollama服务的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateOllamaLogger()
    {
        return CreateLogger("Ollama");
    }
    
    /// <summary>
    /// 创建PostgreSQL服务的日志适配器
    /// </summary>
    public IWslContainerdLogger CreatePostgreSQLLogger()
    {
        return CreateLogger("PostgreSQL");
    }
    
    /// <summary>
    /// 创建Milvus服务的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateMilvusLogger()
    {
        return CreateLogger("Milvus");
    }
    
    /// <summary>
    /// 创建模型管理的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateModelManagementLogger()
    {
        return CreateLogger("ModelManagement");
    }
    
    /// <summary>
    /// 创建应用程序的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateAppLogger()
    {
        // "SydarioApp" matches the default module name of both adapter constructors, so this
        // logger tags entries the same as an adapter built without a name.
        return CreateLogger("SydarioApp");
    }
    
    /// <summary>
    /// 创建Memory研究模块的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateMemoryLogger()
    {
        return CreateLogger("Memory");
    }
    
    /// <summary>
    /// 创建智能路由模块的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateIntelligentRoutingLogger()
    {
        return CreateLogger("IntelligentRouting");
    }
    
    /// <summary>
    /// 创建工具注册的日志适配器
    /// </summary>
    public IWslContainerdLogger CreateToolRegistrationLogger()
    {
        return CreateLogger("ToolRegistration");
    }
}
