using Sydario.Logging.Models;

namespace Sydario.Logging.Utils;

/// <summary>
/// 内存日志缓冲区（线程安全），超过容量时丢弃最旧的条目
/// </summary>
public class LogBuffer
{
    private readonly Queue<LogEntry> _entries = new();
    private readonly object _lock = new();
    private readonly int _maxSize;

    public LogBuffer(int maxSize)
    {
        _maxSize = maxSize;
    }

    /// <summary>
    /// 添加日志条目
    /// </summary>
    public void Add(LogEntry entry)
    {
        lock (_lock)
        {
            _entries.Enqueue(entry);
            // The oldest entries are removed first. A maxSize of zero or below leaves the buffer
            // empty after every Add.
            while (_entries.Count > _maxSize)
                _entries.Dequeue();
        }
    }

    /// <summary>
    /// 获取全部日志（从旧到新）
    /// </summary>
    public List<LogEntry> GetAllLogs()
    {
        lock (_lock)
        {
            // This returns a copy, so callers can enumerate it without holding the lock while
            // other threads add entries.
            return _entries.ToList();
        }
    }

    /// <summary>
    /// 清空缓冲区
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
        }
    }
}
