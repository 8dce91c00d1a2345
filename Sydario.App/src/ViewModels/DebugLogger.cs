/*
 * Adapts the app's debug-logging interface onto an optional container-layer logger, mapping plain,
 * warning, error and success messages to its information, warning and error levels; when no logger
 * is supplied, every call returns without output.
 */
using System;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.ViewModels;

/// <summary>
/// Debug logger implementation that adapts to IWslContainerdLogger.
/// </summary>
public class DebugLogger : IDebugLogger
{
    private readonly IWslContainerdLogger? _logger;

    public DebugLogger(IWslContainerdLogger? logger = null)
    {
        _logger = logger;
    }

    public void AddLog(string message)
    {
        _logger?.LogInformation(message);
    }

    public void AddError(string message, Exception? exception = null)
    {
        if (_logger != null)
        {
            // When an exception is given, the exception overload is used so the logger receives
            // the exception object itself and not just the message.
            if (exception != null)
            {
                _logger.LogError(exception, message);
            }
            else
            {
                _logger.LogError(message);
            }
        }
        else
        {
            // Fallback formatting for no-op logger
            var fallback = $"[错误] {message}";
            if (exception != null)
            {
                fallback += $"\n异常: {exception.Message}";
            }
        }
    }

    public void AddWarning(string message)
    {
        _logger?.LogWarning(message);
    }

    public void AddSuccess(string message)
    {
        // Success has no level of its own, so it is logged at information level with a fixed
        // prefix that sets it apart from AddLog output.
        _logger?.LogInformation($"[成功] {message}");
    }

    public void ClearLogs()
    {
        // Delegating cleanup or ignoring as underlying logger manages its own sinks.
    }
}
