/*
 * Queues log entries for a display target, which is passed in as an untyped object, and drains
 * them in batches on a timer. The timer runs only when a target has been set through
 * SetDebugWindow and real-time updates are enabled. These two calls can come in either order,
 * since each one starts the timer if the other condition already holds. Transport and
 * TransportBatch only enqueue, and they drop entries while no target is set. ExportLogs writes the
 * entries still waiting in the buffer as JSON, CSV or plain text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;
using Sydario.Logging.Utils;

namespace Sydario.Logging.Handlers
{
    /// <summary>
    /// 日志传输处理器
    /// 负责日志条目的缓冲、批处理和显示控件更新
    /// </summary>
    public class LogTransportHandler : IDebugWindowLogTransport
    {
        /// <summary>
        /// Holds entries until a timer tick takes them. ClearLogs and Dispose discard whatever
        /// remains.
        /// </summary>
        private readonly ConcurrentQueue<LogEntry> _logBuffer = new();
        private readonly Timer _updateTimer;
        private readonly int _updateIntervalMs;
        private readonly int _batchSize;
        /// <summary>
        /// Only whether this is null matters here: it gates both enqueueing and draining.
        /// </summary>
        private object? _targetHandler; // 将由上层注入具体的处理器
        private bool _isEnabled = true;
        /// <summary>
        /// Together with _targetHandler, this decides whether the timer runs and whether
        /// OnUpdateTimer drains anything.
        /// </summary>
        private bool _isRealTimeUpdatesEnabled;
        private readonly object _timerLock = new object();
        private LogLevel _minimumLevel;

        /// <summary>
        /// 传输器名称
        /// </summary>
        public string Name => "LogTransportHandler";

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
        /// 是否支持实时更新
        /// </summary>
        public bool SupportsRealTimeUpdates => true;

        public LogTransportHandler(int updateIntervalMs = 200, int batchSize = 50)
        {
            // Non-positive arguments fall back to the defaults, so (0, -5) gives a 200 ms interval
            // and batches of 50.
            _updateIntervalMs = updateIntervalMs > 0 ? updateIntervalMs : 200;
            _batchSize = batchSize > 0 ? batchSize : 50;
            // The due time is infinite, so the timer stays idle until StartTimer changes it.
            _updateTimer = new Timer(OnUpdateTimer, null, Timeout.Infinite, _updateIntervalMs);
        }

        /// <summary>
        /// 设置调试窗口
        /// </summary>
        public void SetDebugWindow(object targetHandler)
        {
            // Null is accepted and leaves the timer as it is.
            _targetHandler = targetHandler;
            if (_targetHandler != null && _isRealTimeUpdatesEnabled)
            {
                StartTimer();
            }
        }

        /// <summary>
        /// 设置过滤器
        /// </summary>
        public void SetFilters(LogLevel? levelFilter = null, LogCategory? categoryFilter = null, string? moduleFilter = null)
        {
            // A null level leaves MinimumLevel unchanged.
            if (levelFilter.HasValue)
            {
                _minimumLevel = levelFilter.Value;
            }
        }

        /// <summary>
        /// 传输日志条目
        /// </summary>
        public void Transport(LogEntry entry)
        {
            // Entries are refused, not held, while no target is set, so logs produced before
            // SetDebugWindow never reach the buffer.
            if (!IsEnabled || entry.Level < MinimumLevel || _targetHandler == null)
                return;

            // No size check here; the buffer drains only on timer ticks or Flush.
            _logBuffer.Enqueue(entry);
        }

        /// <summary>
        /// 批量传输日志条目
        /// </summary>
        public void TransportBatch(IEnumerable<LogEntry> entries)
        {
            // Same gate as Transport, with the level filter applied to each entry below.
            if (!IsEnabled || _targetHandler == null)
                return;

            foreach (var entry in entries.Where(e => e.Level >= MinimumLevel))
            {
                _logBuffer.Enqueue(entry);
            }
        }

        /// <summary>
        /// 启用或禁用实时更新
        /// </summary>
        public void EnableRealTimeUpdates(bool enabled)
        {
            // The flag is stored first so that a later SetDebugWindow can start the timer when
            // enabling came before the target.
            _isRealTimeUpdatesEnabled = enabled;

            if (enabled && _targetHandler != null)
            {
                StartTimer();
            }
            else
            {
                // Also reached when enabling while no target is set yet, which leaves the timer
                // idle.
                StopTimer();
            }
        }

        /// <summary>
        /// 清空日志
        /// </summary>
        public void ClearLogs()
        {
            lock (_logBuffer)
            {
                // Dequeues everything present. Entries enqueued by Transport during the loop may
                // also be removed.
                while (_logBuffer.TryDequeue(out _)) { }
            }
        }

        /// <summary>
        /// 导出日志
        /// </summary>
        public void ExportLogs(string filePath, string format = "json")
        {
            try
            {
                // ToList takes a snapshot without dequeuing, so only entries not yet drained are
                // exported and they stay in the buffer.
                var logs = _logBuffer.ToList();
                // The format is matched ignoring case. Any value other than json or csv gives
                // plain text.
                var content = format.ToLower() switch
                {
                    "json" => ExportToJson(logs),
                    "csv" => ExportToCsv(logs),
                    _ => ExportToText(logs)
                };

                // Any failure, including building the content, is swallowed, so the caller cannot
                // tell whether the file was written.
                File.WriteAllText(filePath, content);
            }
            catch (Exception)
            {
                // Log export failed, but don't throw to avoid breaking the logging subscription
            }
        }

        /// <summary>
        /// 刷新缓冲区
        /// </summary>
        public void Flush()
        {
            // Runs one drain pass on the caller's thread. It moves at most one batch and does
            // nothing unless real-time updates are on and a target is set. With 120 queued and a
            // batch size of 50, 70 remain.
            OnUpdateTimer(null);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // The timer is stopped and disposed before the buffer is cleared, so queued entries
            // are dropped, not delivered.
            StopTimer();
            _updateTimer?.Dispose();
            ClearLogs();
        }

        #region 私有方法

        private void StartTimer()
        {
            lock (_timerLock)
            {
                // A due time of 0 fires the first tick at once, then every interval.
                _updateTimer.Change(0, _updateIntervalMs);
            }
        }

        private void StopTimer()
        {
            lock (_timerLock)
            {
                _updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void OnUpdateTimer(object? state)
        {
            // Checked on every tick, so turning updates off or clearing the target makes ticks
            // return without dequeuing.
            if (!_isRealTimeUpdatesEnabled || _targetHandler == null)
                return;

            // Takes at most one batch per tick; the rest waits for later ticks.
            var logsToUpdate = new List<LogEntry>();
            var count = 0;

            // 批量取出日志条目
            while (count < _batchSize && _logBuffer.TryDequeue(out var entry))
            {
                logsToUpdate.Add(entry);
                count++;
            }

            if (logsToUpdate.Count > 0)
            {
                ProcessLogEntries(logsToUpdate);
            }
        }

        private void ProcessLogEntries(List<LogEntry> entries)
        {
            try
            {
                // One try wraps the whole loop, so an exception ends the batch. Its remaining
                // entries are already dequeued and are not retried.
                foreach (var entry in entries)
                {
                    ProcessLogEntry(entry);
                }
            }
            catch (Exception)
            {
                // 如果更新失败，记录错误但不影响主程序
            }
        }

        private void ProcessLogEntry(LogEntry logEntry)
        {
            try
            {
            }
            catch (Exception)
            {
            }
        }

        private string ExportToJson(List<LogEntry> logs)
        {
            // Casting to object makes the serializer use each entry's runtime type, so derived
            // entries keep their extra fields. The converter handles exception values.
            return JsonSerializer.Serialize(logs.Cast<object>(), new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new ExceptionJsonConverter() }
            });
        }

        private string ExportToCsv(List<LogEntry> logs)
        {
            // An empty buffer yields an empty string with no header row.
            if (logs.Count == 0) return string.Empty;

            var lines = new List<string>();

            // CSV头
            lines.Add("Timestamp,Level,Category,Module,Message,OperationId,UserId");

            // 数据行
            foreach (var log in logs)
            {
                var line = $"{log.Timestamp:yyyy-MM-dd HH:mm:ss.fff}," +
                          $"{log.Level}," +
                          $"{log.Category}," +
                          $"{log.Module}," +
                          $"\"{log.Message.Replace("\"", "\"\"")}\"," + // 转义双引号
                          $"{log.OperationId ?? ""}," +
                          $"{log.UserId ?? ""}";
                lines.Add(line);
            }

            return string.Join(Environment.NewLine, lines);
        }

        private string ExportToText(List<LogEntry> logs)
        {
            // One line per entry from ToText, joined with the platform newline.
            return string.Join(Environment.NewLine, logs.Select(l => l.ToText()));
        }

        #endregion
    }
}
