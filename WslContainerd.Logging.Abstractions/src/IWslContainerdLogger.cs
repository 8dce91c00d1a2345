namespace WslContainerd.Logging.Abstractions;

/// <summary>
/// WSLC 日志接口：宿主项目注入实现，库内各组件通过它写日志
/// </summary>
public interface IWslContainerdLogger
{
    void LogDebug(string message, params object[] args);
    void LogInformation(string message, params object[] args);
    void LogWarning(string message, params object[] args);
    void LogError(string message, params object[] args);
    /// <summary>
    /// These overloads take the exception itself, so its stack goes to the log and not only its
    /// text.
    /// </summary>
    void LogError(Exception exception, string message, params object[] args);
    void LogCritical(string message, params object[] args);
    void LogCritical(Exception exception, string message, params object[] args);
    /// <summary>
    /// Callers can check this first and skip building messages for levels that are off.
    /// </summary>
    bool IsEnabled(WslContainerdLogLevel level);
}
