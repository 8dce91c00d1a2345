/*
 * Feeds a UI-bound ObservableCollection of log lines. LogManager.AddLog adds a [HH:mm:ss] prefix
 * unless the message already starts with a bracketed time, keeps the list at 1000 entries and
 * moves every change onto the WPF dispatcher thread. GetLogger hands out a SimpleLogger that
 * writes level-tagged lines into the same collection. The add methods catch their own exceptions,
 * so a logging failure does not reach the caller.
 */
using System.Collections.ObjectModel;

namespace Sydario.App.Utils;

/// <summary>
/// 日志管理器
/// </summary>
public class LogManager
{
    /// <summary>
    /// Supplied by the caller and shared with every SimpleLogger returned by GetLogger.
    /// </summary>
    private readonly ObservableCollection<string> _logs;
    private const int MaxLogCount = 1000;

    public LogManager(ObservableCollection<string> logs)
    {
        _logs = logs;
    }

    public void AddLog(string message)
    {
        try
        {
            // Messages that already start with a bracketed time are kept unchanged so they are not
            // stamped twice; anything else gets the current local time.
            var logEntry = LooksLikeTimestampPrefixed(message)
                ? message
                : $"[{DateTime.Now:HH:mm:ss}] {message}";

            // A WPF-bound ObservableCollection must be changed on its dispatcher thread: callers
            // already on it add directly, others queue the add with BeginInvoke and return at
            // once, so a queued line may appear after later direct adds.
            if (App.Current.Dispatcher.CheckAccess())
            {
                _logs.Add(logEntry);
                // Removes only the oldest entry per add, which holds the count at 1000 as long as
                // every add goes through this method.
                if (_logs.Count > MaxLogCount)
                    _logs.RemoveAt(0);
            }
            else
            {
                App.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        _logs.Add(logEntry);
                        if (_logs.Count > MaxLogCount)
                            _logs.RemoveAt(0);
                    }
                    catch (Exception)
                    {
                        // 忽略线程修复后的异常
                    }
                });
            }
        }
        catch (Exception)
        {
            // 忽略线程修复后的异常
        }
    }

    /// <summary>
    /// 容器、Runtime、Milvus 等已自带时刻前缀；再包一层会出现「时钟」横幅加整行旧前缀。
    /// </summary>
    private static bool LooksLikeTimestampPrefixed(string message)
    {
        // Cheap first-character check before running the regex.
        if (string.IsNullOrEmpty(message) || message[0] != '[')
            return false;
        // Accepts [hh:mm:ss] or a [yyyy-MM-dd hh:mm:ss] date-time, each with optional fractional
        // seconds of 1 to 7 digits, anchored at the start: [12:34:56.789] matches, while [12:34]
        // and [INFO] do not.
        if (System.Text.RegularExpressions.Regex.IsMatch(
                message, @"^\[(?:\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?|\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?)\]"))
            return true;
        return false;
    }

    public void ClearLogs()
    {
        App.Current.Dispatcher.BeginInvoke(() => _logs.Clear());
        AddLog("日志已清空");
    }

    /// <summary>
    /// 获取简单日志器（向 SYDARIO 日志面板追加统一格式行）
    /// </summary>
    public WslContainerd.Logging.Abstractions.IWslContainerdLogger GetLogger()
    {
        // A new SimpleLogger on each call, all writing into the same collection; its lines bypass
        // AddLog and its 1000-entry trim.
        return new SimpleLogger(_logs);
    }
}

/// <summary>
/// 简单日志器
/// </summary>
public class SimpleLogger(ObservableCollection<string> logs) : WslContainerd.Logging.Abstractions.IWslContainerdLogger
{
    public void LogDebug(string message, params object[] args)
    {
        try
        {
            // Formats only when args are given, so a plain message containing literal braces is
            // never passed to the formatter.
            var formattedMessage = args != null && args.Length > 0 ? Sydario.Logging.Utils.SafeStringFormatter.Format(message, args) : message;
            // Second-precision local time, the same [HH:mm:ss] shape that
            // LooksLikeTimestampPrefixed accepts.
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] DEBUG: {formattedMessage}";

            // Same dispatcher rule as LogManager.AddLog: a direct add on the UI thread, otherwise
            // an add queued with BeginInvoke.
            if (App.Current.Dispatcher.CheckAccess())
                logs.Add(logEntry);
            else
                App.Current.Dispatcher.BeginInvoke(() => logs.Add(logEntry));
        }
        catch (Exception)
        {
            // 忽略线程修复后的异常
        }
    }

    public void LogInformation(string message, params object[] args)
    {
        try
        {
            var formattedMessage = args != null && args.Length > 0 ? Sydario.Logging.Utils.SafeStringFormatter.Format(message, args) : message;
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] INFO: {formattedMessage}";

            if (App.Current.Dispatcher.CheckAccess())
            {
                logs.Add(logEntry);
            }
            else
            {
                // Unlike the other levels, the queued add here is wrapped, so an exception inside
                // it is swallowed on the dispatcher.
                App.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        logs.Add(logEntry);
                    }
                    catch (Exception)
                    {
                        // 忽略线程修复后的异常
                    }
                });
            }
        }
        catch (Exception)
        {
            // 忽略线程修复后的异常
        }
    }

    public void LogWarning(string message, params object[] args)
    {
        try
        {
            var formattedMessage = args != null && args.Length > 0 ? Sydario.Logging.Utils.SafeStringFormatter.Format(message, args) : message;
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] WARN: {formattedMessage}";

            if (App.Current.Dispatcher.CheckAccess())
                logs.Add(logEntry);
            else
                App.Current.Dispatcher.BeginInvoke(() => logs.Add(logEntry));
        }
        catch (Exception)
        {
            // 忽略线程修复后的异常
        }
    }

    public void LogError(string message, params object[] args)
    {
        try
        {
            var formattedMessage = args != null && args.Length > 0 ? Sydario.Logging.Utils.SafeStringFormatter.Format(message, args) : message;
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] ERROR: {formattedMessage}";

            if (App.Current.Dispatcher.CheckAccess())
                logs.Add(logEntry);
            else
                App.Current.Dispatcher.BeginInvoke(() => logs.Add(logEntry));
        }
        catch (Exception)
        {
            // 忽略线程修复后的异常
        }
    }

    public void LogError(Exception exception, string message, params object[] args)
    {
        try
        {
            var formattedMessage = args != null && args.Length > 0 ? Sydario.Logging.Utils.SafeStringFormatter.Format(message, args) : message;
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            // Only the exception's Message is appended after " - "; its type and stack trace are
            // not logged.
            var logEntry = $"[{timestamp}] ERROR: {formattedMessage} - {exception.Message}";

            if (App.Current.Dispatcher.CheckAccess())
                logs.Add(logEntry);
            else
                App.Current.Dispatcher.BeginInvoke(() => logs.Add(logEntry));
        }
        catch (Exception)
        {
            // 忽略线程修复后的异常
        }
    }

    public void LogCritical(string message, params object[] args)
    {
        try
        {
            var formattedMessage = args != null && args.Length > 0 ? Sydario.Logging.Utils.SafeStringFormatter.Format(message, args) : message;
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] CRITICAL: {formattedMessage}";

            if (App.Current.Dispatcher.CheckAccess())
                logs.Add(logEntry);
            else
                App.Current.Dispatcher.BeginInvoke(() => logs.Add(logEntry));
        }
        catch (Exception)
        {
            // 忽略线程修复后的异常
        }
    }

    public void LogCritical(Exception exception, string message, params object[] args)
    {
        try
        {
            var formattedMessage = args != null && args.Length > 0 ? Sydario.Logging.Utils.SafeStringFormatter.Format(message, args) : message;
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] CRITICAL: {formattedMessage} - {exception.Message}";

            if (App.Current.Dispatcher.CheckAccess())
                logs.Add(logEntry);
            else
                App.Current.Dispatcher.BeginInvoke(() => logs.Add(logEntry));
        }
        catch (Exception)
        {
            // 忽略线程修复后的异常
        }
    }

    /// <summary>
    /// Every level reports as enabled, so level checks never filter anything out here.
    /// </summary>
    public bool IsEnabled(WslContainerd.Logging.Abstractions.WslContainerdLogLevel level) => true;
}
