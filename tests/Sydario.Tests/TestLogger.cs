using WslContainerd.Logging.Abstractions;

namespace Sydario.Tests;

/// <summary>
/// The logger the tests hand to the libraries in place of the app's adapter; lines go to the given
/// list (for assertion messages), or are dropped when none is given.
/// </summary>
public sealed class TestLogger(List<string>? lines = null) : IWslContainerdLogger
{
    private void Add(string level, string message, object[] args)
    {
        if (lines == null) return;
        lock (lines) lines.Add($"{level} {message} {string.Join(", ", args)}");
    }

    public void LogDebug(string message, params object[] args) => Add("DBG", message, args);
    public void LogInformation(string message, params object[] args) => Add("INF", message, args);
    public void LogWarning(string message, params object[] args) => Add("WRN", message, args);
    public void LogError(string message, params object[] args) => Add("ERR", message, args);
    public void LogError(Exception exception, string message, params object[] args) => Add("ERR", message + " " + exception.Message, args);
    public void LogCritical(string message, params object[] args) => Add("CRT", message, args);
    public void LogCritical(Exception exception, string message, params object[] args) => Add("CRT", message + " " + exception.Message, args);
    public bool IsEnabled(WslContainerdLogLevel level) => true;
}
