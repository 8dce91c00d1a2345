/*
 * Receives debug log messages at four levels: plain, error with an optional exception, warning and
 * success. It can also clear what has been collected.
 */
namespace Sydario.App.ViewModels;

/// <summary>调试日志输出接口。</summary>
public interface IDebugLogger
{
    void AddLog(string message);

    void AddError(string message, Exception? exception = null);

    void AddWarning(string message);

    void AddSuccess(string message);

    void ClearLogs();
}
