/*
 * Keeps one progress callback per async flow. Push installs a reporter and returns a handle that
 * restores the one before it, so nested pushes unwind in reverse order. ReportAsync forwards
 * messages to whichever reporter is current.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydario.IntelligentRouting.Shell;

/// <summary>
/// 命令执行进度桥接（工作流节点在 ExecuteAsync 内 Push，工具 Shell.Exec 读取）。
/// </summary>
public sealed class ShellCommandProgressBridge : IShellCommandProgressBridge
{
    /// <summary>
    /// Static AsyncLocal, so all instances share it. A value set here flows into later awaits and
    /// child tasks, but a change made inside a child flow does not reach the caller.
    /// </summary>
    private static readonly AsyncLocal<Func<string, Task>?> Current = new();

    public IDisposable Push(Func<string, Task> reporter)
    {
        var previous = Current.Value;
        Current.Value = reporter;
        return new Pop(previous);
    }

    public async Task ReportAsync(string message)
    {
        var reporter = Current.Value;
        // Does nothing when no reporter is set or the message is blank.
        if (reporter == null || string.IsNullOrWhiteSpace(message))
            return;

        try
        {
            await reporter(message).ConfigureAwait(false);
        }
        catch
        {
            // 进度上报失败不影响命令执行
        }
    }

    private sealed class Pop : IDisposable
    {
        private readonly Func<string, Task>? _previous;
        private bool _disposed;

        public Pop(Func<string, Task>? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // Makes a second Dispose harmless, so it cannot overwrite a reporter pushed later.
            if (_disposed) return;
            _disposed = true;
            Current.Value = _previous;
        }
    }
}
