namespace Sydario.IntelligentRouting.Shell;

/// <summary>Carries a command's progress to the reporter of the current chat turn.</summary>
public interface IShellCommandProgressBridge
{
    /// <summary>Sets the reporter for the current async flow until the handle is disposed.</summary>
    IDisposable Push(Func<string, Task> reporter);

    /// <summary>Sends a message to the current reporter, if any.</summary>
    Task ReportAsync(string message);
}
