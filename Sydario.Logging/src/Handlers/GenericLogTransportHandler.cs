/*
 * Buffers log entries in a concurrent queue and sends them in batches to consumers registered by
 * name. Entries leave the queue only through ProcessLogs, which runs in three ways: on the
 * caller's thread when Transport fills a batch, from TransportBatch and Flush, and on a timer that
 * starts once a real-time consumer registers. Clear, export and statistics requests go only to
 * consumers that also implement the management interface. A failure in one consumer is swallowed
 * so the others still run. Dispose drains the buffer to the consumers before disposing them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;

namespace Sydario.Logging.Handlers;

/// <summary>
/// 支持动态消费者注册的通用日志传输处理器
/// 可以同时服务多个不同类型的消费者（UI控件、数据库记录器、文件记录器等）
/// 遵循依赖倒置原则，与具体UI控件类型解耦
/// </summary>
public class GenericLogTransportHandler : ILogTransport, ILogConsumerRegistry
{
    /// <summary>
    /// Keyed by consumer Name, so at most one consumer per name is stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, ILogConsumer> _consumers = new();
    /// <summary>
    /// Producer threads and whichever thread runs ProcessLogs (a caller or the timer) share this
    /// queue, so it has to stay a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<LogEntry> _logBuffer = new();
    /// <summary>
    /// Created idle. RegisterConsumer arms it, and each tick drains at most one batch.
    /// </summary>
    private readonly Timer _updateTimer;
    private readonly int _updateIntervalMs;
    private readonly int _batchSize;
    private bool _isEnabled = true;
    private LogLevel _minimumLevel;
    private readonly object _timerLock = new object();

    /// <summary>
    /// 传输器名称
    /// </summary>
    public string Name => nameof(GenericLogTransportHandler);

    /// <summary>
    /// 是否启用
    /// </summary>
    public bool IsEnabled 
    { 
        get => _isEnabled; 
        set => _isEnabled = value; 
    }

    /// <summary>
    /// 最低传输级别
    /// </summary>
    public LogLevel MinimumLevel 
    { 
        get => _minimumLevel; 
        set => _minimumLevel = value; 
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="updateIntervalMs">实时更新间隔（毫秒）</param>
    /// <param name="batchSize">批处理大小</param>
    public GenericLogTransportHandler(int updateIntervalMs = 100, int batchSize = 50)
    {
        _updateIntervalMs = updateIntervalMs;
        _batchSize = batchSize;
        // Due time and period are both infinite, so no callback fires until RegisterConsumer calls
        // Change.
        _updateTimer = new Timer(ProcessLogsCallback, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// 传输日志条目到所有消费者
    /// </summary>
    public void Transport(LogEntry entry)
    {
        // Levels compare by enum order, so an entry passes when its level is at or above
        // MinimumLevel.
        if (!_isEnabled || entry.Level < _minimumLevel)
            return;

        _logBuffer.Enqueue(entry);
        
        // 如果缓冲区满了，立即处理
        if (_logBuffer.Count >= _batchSize)
        {
            // Dispatch runs on the caller's thread, so a slow consumer delays the log call that
            // filled the buffer. With a batch size of 50, the 50th queued entry triggers delivery
            // of those 50.
            ProcessLogs();
        }
    }

    /// <summary>
    /// 批量传输日志条目到所有消费者
    /// </summary>
    public void TransportBatch(IEnumerable<LogEntry> entries)
    {
        if (!_isEnabled) return;

        // Each entry is filtered on its own, but only one batch is sent below. With 120 entries
        // and a batch size of 50, 50 go out now and 70 wait for the timer or Flush.
        foreach (var entry in entries.Where(e => e.Level >= _minimumLevel))
        {
            _logBuffer.Enqueue(entry);
        }
        
        ProcessLogs();
    }

    /// <summary>
    /// 刷新所有待处理的日志到所有消费者
    /// </summary>
    public void Flush()
    {
        // Each pass moves at most one batch, so the loop repeats until the queue is empty,
        // including entries queued by other threads during the loop.
        while (!_logBuffer.IsEmpty)
        {
            ProcessLogs();
        }
    }

    #region ILogConsumerRegistry 实现

    /// <summary>
    /// 注册日志消费者
    /// </summary>
    public void RegisterConsumer(ILogConsumer consumer)
    {
        if (consumer == null) throw new ArgumentNullException(nameof(consumer));
        
        // On a duplicate name TryAdd returns false, and the new consumer is neither stored nor
        // disposed.
        _consumers.TryAdd(consumer.Name, consumer);
        
        // 如果是实时消费者，启动定时器更新
        if (consumer.SupportsRealTimeUpdates)
        {
            // Restarts the timer with its first tick one interval away. Each further real-time
            // registration just resets the schedule.
            _updateTimer.Change(_updateIntervalMs, _updateIntervalMs);
        }
    }

    /// <summary>
    /// 取消注册日志消费者
    /// </summary>
    public void UnregisterConsumer(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        
        // Removal disposes the consumer, so the caller gives up ownership when it unregisters.
        if (_consumers.TryRemove(name, out var consumer) && consumer != null)
        {
            consumer.Dispose();
        }
    }

    /// <summary>
    /// 获取所有已注册的消费者
    /// </summary>
    public IEnumerable<ILogConsumer> GetAllConsumers()
    {
        // Copies to a list so callers can iterate while consumers are added or removed.
        return _consumers.Values.ToList();
    }

    /// <summary>
    /// 获取指定名称的消费者
    /// </summary>
    public ILogConsumer? GetConsumer(string name)
    {
        // For a missing name the out value is null, and that is what gets returned.
        _consumers.TryGetValue(name, out var consumer);
        return consumer;
    }

    /// <summary>
    /// 获取所有管理型消费者（提供了额外的管理功能）
    /// </summary>
    public IEnumerable<ILogConsumerWithManagement> GetManagementConsumers()
    {
        // Filters by runtime type, so a consumer takes part in management operations only if it
        // implements the management interface.
        return _consumers.Values.OfType<ILogConsumerWithManagement>();
    }

    /// <summary>
    /// 清空所有消费者的日志历史
    /// </summary>
    public void ClearAllLogs()
    {
        var managementConsumers = GetManagementConsumers();
        foreach (var consumer in managementConsumers)
        {
            try
            {
                consumer.ClearLogs();
            }
            catch (Exception)
            {
                // 忽略清理失败，让其他消费者继续处理
            }
        }
    }

    /// <summary>
    /// 导出所有消费者的日志历史
    /// </summary>
    public void ExportAllLogs(string directory, string format = "json")
    {
        // Directory creation is outside the per-consumer try, so an invalid directory throws to
        // the caller before any export starts.
        if (!Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        var managementConsumers = GetManagementConsumers();
        foreach (var consumer in managementConsumers)
        {
            try
            {
                // The file name is the consumer name, the local time to the second, then the
                // format as extension. Two exports of the same consumer within one second produce
                // the same path.
                var fileName = $"{consumer.Name}_{DateTime.Now:yyyyMMdd_HHmmss}.{format}";
                var filePath = Path.Combine(directory, fileName);
                consumer.ExportLogs(filePath, format);
            }
            catch (Exception)
            {
                // 忽略导出失败，让其他消费者继续处理
            }
        }
    }

    /// <summary>
    /// 获取所有消费者的统计信息
    /// </summary>
    public Dictionary<string, LogStatistics> GetAllStatistics()
    {
        var result = new Dictionary<string, LogStatistics>();
        var managementConsumers = GetManagementConsumers();
        
        foreach (var consumer in managementConsumers)
        {
            try
            {
                // A consumer whose statistics call throws is left out of the dictionary; it gets
                // no empty entry.
                result[consumer.Name] = consumer.GetStatistics();
            }
            catch (Exception)
            {
                // 忽略统计失败，让其他消费者继续处理
            }
        }
        
        return result;
    }

    #endregion

    /// <summary>
    /// 定时器回调方法
    /// </summary>
    private void ProcessLogsCallback(object? state)
    {
        ProcessLogs();
    }

    /// <summary>
    /// 处理日志缓冲区中的日志，将其分发给所有消费者
    /// </summary>
    private void ProcessLogs()
    {
        if (_logBuffer.IsEmpty)
            return;

        // Takes up to one batch. Dequeued entries are never requeued, so a batch that no enabled
        // consumer receives is gone.
        var batch = new List<LogEntry>();
        var count = 0;

        // 取出一批日志
        while (count < _batchSize && _logBuffer.TryDequeue(out var entry))
        {
            batch.Add(entry);
            count++;
        }

        // Another thread may have emptied the queue between the IsEmpty check and the dequeue
        // loop.
        if (batch.Count == 0)
            return;

        // 分发给所有消费者
        foreach (var consumer in _consumers.Values.Where(c => c.IsEnabled))
        {
            try
            {
                // Real-time consumers get the whole batch in one call; others get one entry at a
                // time. An exception ends only that consumer's remaining entries for this batch.
                if (consumer.SupportsRealTimeUpdates)
                {
                    // 实时消费者使用批量消费（异步）
                    consumer.ConsumeBatch(batch);
                }
                else
                {
                    // 非实时消费者逐条消费
                    foreach (var entry in batch)
                    {
                        consumer.Consume(entry);
                    }
                }
            }
            catch (Exception)
            {
                // 记录消费者错误，但不影响其他消费者
            }
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Further ticks are stopped first. Then Flush delivers what is still buffered while the
        // consumers are still alive.
        _updateTimer?.Dispose();
        
        Flush();
        
        // 释放所有消费者资源
        foreach (var consumer in _consumers.Values)
        {
            try
            {
                consumer?.Dispose();
            }
            catch (Exception)
            {
                // 忽略释放资源时的异常
            }
        }
        
        // Emptied after disposal so the consumers are not reachable through lookup afterwards.
        _consumers.Clear();
    }
}
