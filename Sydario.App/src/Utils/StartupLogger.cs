/*
 * Static facade for startup logging. Initialize configures the shared LogManager with one Console
 * transport and caches its instance tagged with a startup module name; the Log methods format any
 * arguments with SafeStringFormatter and forward to it. Before a successful Initialize, or when
 * forwarding throws, each method writes a tagged line straight to the console instead.
 */
using System;
using Sydario.Logging;
using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;
using Sydario.Logging.Utils;

namespace Sydario.App.Utils;

/// <summary>
/// 启动日志工具类
/// </summary>
public static class StartupLogger
{
 private static ILoggingService _loggingService = null!;
 /// <summary>
 /// Set only after LogManager and the module are configured, so a failed Initialize leaves it false
 /// and a later call can try again.
 /// </summary>
 private static bool _isInitialized = false;
 
 /// <summary>
 /// 初始化启动日志
 /// </summary>
 public static void Initialize()
 {
  if (_isInitialized)
  {
   return;
  }
  
  try
  {
   // 使用LogManager初始化日志服务（只使用Evolux.Logging）
   Sydario.Logging.LogManager.Initialize(new LoggingConfiguration
   {
    GlobalMinimumLevel = LogLevel.Info,
    EnableAsyncProcessing = false,
    EnableStructuredLogging = true,
    EnablePerformanceMonitoring = false,
    EnableHealthCheckLogging = false,
    Transports = new System.Collections.Generic.List<TransportConfiguration>
    {
     new()
     {
      Type = "Console",
      IsEnabled = true,
      MinimumLevel = LogLevel.Debug
     }
    }
   });
   
   // 获取日志服务实例（单例）
   _loggingService = Sydario.Logging.LogManager.Instance;
   _loggingService.SetModule("SydarioApp.Startup");
   
   _isInitialized = true;
  }
  catch (Exception ex)
  {
   // The failure is reported to the console and not rethrown, so startup continues with
   // console-only logging.
   Console.WriteLine($"[STARTUP-LOGGER-INIT-FAILED] {ex.Message}");
  }
 }
 
 /// <summary>
 /// 记录信息日志
 /// </summary>
 public static void LogInfo(string message, params object[] args)
 {
  if (_isInitialized && _loggingService != null)
  {
   try
   {
    // 先处理参数，然后传递给_loggingService.LogInfo
    if (args != null && args.Length > 0)
    {
     // 先使用SafeStringFormatter格式化消息
     var formattedMessage = SafeStringFormatter.Format(message, args);
     // 然后传递给_loggingService.LogInfo
     _loggingService.LogInfo(formattedMessage);
    }
    else
    {
     _loggingService.LogInfo(message);
    }
   }
   catch
   {
    // The console fallback prints the raw message template; arguments are not substituted here.
    Console.WriteLine($"[INFO] {message}");
   }
  }
  else
  {
   Console.WriteLine($"[INFO] {message}");
  }
 }
 
 /// <summary>
 /// 记录错误日志
 /// </summary>
 public static void LogError(Exception exception, string message, params object[] args)
 {
  if (_isInitialized && _loggingService != null)
  {
   try
   {
    // 先处理参数，然后传递给_loggingService.LogError
    if (args != null && args.Length > 0)
    {
     // 先使用SafeStringFormatter格式化消息
     var formattedMessage = SafeStringFormatter.Format(message, args);
     // 然后传递给_loggingService.LogError
     _loggingService.LogError(exception, formattedMessage);
    }
    else
    {
     _loggingService.LogError(exception, message);
    }
   }
   catch
   {
    // The error fallback also prints the exception type and stack trace, since the logging service
    // did not record them.
    Console.WriteLine($"[ERROR] {message}: {exception.Message}");
    Console.WriteLine($"[ERROR] 异常类型: {exception.GetType().Name}");
    Console.WriteLine($"[ERROR] 堆栈跟踪: {exception.StackTrace}");
   }
  }
  else
  {
   Console.WriteLine($"[ERROR] {message}: {exception.Message}");
   Console.WriteLine($"[ERROR] 异常类型: {exception.GetType().Name}");
   Console.WriteLine($"[ERROR] 堆栈跟踪: {exception.StackTrace}");
  }
 }
 
 /// <summary>
 /// 记录调试日志
 /// </summary>
 public static void LogDebug(string message, params object[] args)
 {
  if (_isInitialized && _loggingService != null)
  {
   try
   {
    // 先处理参数，然后传递给_loggingService.LogDebug
    if (args != null && args.Length > 0)
    {
     // 先使用SafeStringFormatter格式化消息
     var formattedMessage = SafeStringFormatter.Format(message, args);
     // 然后传递给_loggingService.LogDebug
     _loggingService.LogDebug(formattedMessage);
    }
    else
    {
     _loggingService.LogDebug(message);
    }
   }
   catch
   {
    Console.WriteLine($"[DEBUG] {message}");
   }
  }
  else
  {
   Console.WriteLine($"[DEBUG] {message}");
  }
 }
}
