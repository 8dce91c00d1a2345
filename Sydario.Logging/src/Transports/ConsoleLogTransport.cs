using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;

namespace Sydario.Logging.Transports;

/// <summary>
/// 控制台日志传输器（LoggingService 仅在开发模式下同步写入）
/// </summary>
public class ConsoleLogTransport : ILogTransport
{
    public string Name => "Console";

    public bool IsEnabled { get; set; } = true;

    public LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    /// <summary>
    /// 输出单条日志
    /// </summary>
    public void Transport(LogEntry entry)
    {
        // Entries are dropped silently while the transport is disabled or when they are below
        // MinimumLevel.
        if (!IsEnabled || entry.Level < MinimumLevel)
            return;

        Console.WriteLine(entry.ToText());
    }

    /// <summary>
    /// 输出多条日志
    /// </summary>
    public void TransportBatch(IEnumerable<LogEntry> entries)
    {
        foreach (var entry in entries)
            Transport(entry);
    }

    public void Flush()
    {
        // Only standard output is flushed, because this transport holds no buffer of its own.
        Console.Out.Flush();
    }

    public void Dispose()
    {
    }
}
