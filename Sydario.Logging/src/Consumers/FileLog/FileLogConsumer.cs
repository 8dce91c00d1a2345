/*
 * Buffers formatted log entries in memory and appends them to a UTF-8 text file, renaming the file
 * with a timestamp suffix once it grows past a size limit. Consume and ConsumeBatch filter
 * entries, add them to a shared StringBuilder and call Flush, which may call RotateFiles before
 * appending. A single lock object guards the buffer, the counter and the file operations; Flush is
 * re-entered from inside that lock, which Monitor allows. ExportLogs and GetLogHistory flush
 * first, then read the current file and its rotated siblings back and re-parse each line with
 * TryParseLogEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;
using Sydario.Logging.Utils;

namespace Sydario.Logging.Consumers.FileLog
{
    /// <summary>
    /// 文件日志消费者
    /// 直接将日志写入文件
    /// </summary>
    public class FileLogConsumer : ILogConsumerWithManagement
    {
        /// <summary>
        /// Guards the buffer, the written-entry counter and every read, write, rename or delete of
        /// the log files.
        /// </summary>
        private readonly object _lockObject = new object();
        private readonly string _filePath;
        private readonly string _directory;
        private readonly string _fileName;
        private readonly string _fileExtension;
        /// <summary>
        /// Holds formatted lines until Flush writes them; Consume flushes once it exceeds 8192
        /// characters (a character count, not bytes).
        /// </summary>
        private readonly StringBuilder _buffer = new StringBuilder();
        
        private bool _isEnabled = true;
        /// <summary>
        /// When null, the matching filter is off; ShouldProcessEntry only applies the filters that
        /// are set.
        /// </summary>
        private LogLevel? _levelFilter;
        private LogCategory? _categoryFilter;
        private string? _moduleFilter;
        private int _maxFileSize = 10 * 1024 * 1024; // 10MB
        private int _maxFileCount = 5;
        /// <summary>
        /// Counts entries accepted into the buffer since construction or the last ClearLogs, not
        /// lines actually present on disk.
        /// </summary>
        private int _totalLogsWritten;

        public string Name => "FileLogConsumer";
        public bool IsEnabled 
        { 
            get => _isEnabled; 
            set => _isEnabled = value; 
        }
        public bool SupportsRealTimeUpdates => false;

        /// <summary>
        /// 文件大小限制（字节）
        /// </summary>
        public int MaxFileSize 
        { 
            get => _maxFileSize; 
            // Values below 1024 are raised to 1024, so assigning 500 stores 1024.
            set => _maxFileSize = Math.Max(1024, value); // 最小1KB
        }

        /// <summary>
        /// 最大文件数量
        /// </summary>
        public int MaxFileCount 
        { 
            get => _maxFileCount; 
            // Zero or negative values become 1, so RotateFiles keeps at least one rotated file.
            set => _maxFileCount = Math.Max(1, value); // 最小1个文件
        }

        /// <summary>
        /// 初始化文件消费者
        /// </summary>
        /// <param name="filePath">日志文件路径</param>
        public FileLogConsumer(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("文件路径不能为空", nameof(filePath));

            _filePath = filePath;
            // Falls back to the working directory only when GetDirectoryName returns null.
            _directory = Path.GetDirectoryName(filePath) ?? Directory.GetCurrentDirectory();
            // Base name and extension form the rotated-file pattern, e.g. "app.log" gives
            // "app_*.log".
            _fileName = Path.GetFileNameWithoutExtension(filePath);
            _fileExtension = Path.GetExtension(filePath);

            // 确保目录存在
            if (!Directory.Exists(_directory))
                Directory.CreateDirectory(_directory);
        }

        /// <summary>
        /// 写入单条日志
        /// </summary>
        public void Consume(LogEntry entry)
        {
            // Disabled or filtered entries never reach the buffer and are not counted.
            if (!_isEnabled || !ShouldProcessEntry(entry))
                return;

            lock (_lockObject)
            {
                _buffer.AppendLine(entry.ToText());
                _totalLogsWritten++;

                // 缓冲区达到一定大小时自动刷新
                if (_buffer.Length > 8192)
                {
                    // Flush takes the same lock again; this is allowed because C# locks are
                    // re-entrant on the same thread.
                    Flush();
                }
            }
        }

        /// <summary>
        /// 批量写入日志
        /// </summary>
        public void ConsumeBatch(IEnumerable<LogEntry> entries)
        {
            if (!_isEnabled)
                return;

            // Filtering happens outside the lock, so the input sequence is enumerated only once
            // and the lock is held only for buffering.
            var filteredEntries = entries.Where(ShouldProcessEntry).ToList();
            if (filteredEntries.Count == 0)
                return;

            lock (_lockObject)
            {
                foreach (var entry in filteredEntries)
                {
                    _buffer.AppendLine(entry.ToText());
                    _totalLogsWritten++;
                }

                // Unlike Consume, a batch is always written immediately regardless of buffer size.
                Flush();
            }
        }

        /// <summary>
        /// 设置过滤器
        /// </summary>
        public void SetFilters(LogLevel? levelFilter = null, LogCategory? categoryFilter = null, string? moduleFilter = null)
        {
            _levelFilter = levelFilter;
            _categoryFilter = categoryFilter;
            _moduleFilter = moduleFilter;
        }

        /// <summary>
        /// 刷新缓冲区到文件
        /// </summary>
        public void Flush()
        {
            // An empty buffer returns without touching the disk, so repeated Flush calls are
            // cheap.
            if (_buffer.Length == 0)
                return;

            lock (_lockObject)
            {
                try
                {
                    // 检查文件大小并轮转
                    if (File.Exists(_filePath) && new FileInfo(_filePath).Length > _maxFileSize)
                    {
                        RotateFiles();
                    }

                    File.AppendAllText(_filePath, _buffer.ToString(), Encoding.UTF8);
                    // The buffer is cleared only after a successful append; if writing throws, the
                    // text stays buffered and is retried on the next Flush.
                    _buffer.Clear();
                }
                catch (Exception)
                {
                    // 文件写入失败，忽略错误避免影响主程序
                }
            }
        }

        /// <summary>
        /// 清空日志文件
        /// </summary>
        public void ClearLogs()
        {
            lock (_lockObject)
            {
                _buffer.Clear();
                _totalLogsWritten = 0;

                // 删除所有相关的日志文件
                var pattern = _fileName + "_*" + _fileExtension;
                // Rotated files and the current file are both deleted; each failure is skipped so
                // the rest are still attempted.
                foreach (var file in Directory.GetFiles(_directory, pattern).Append(_filePath))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                        // 忽略删除失败
                    }
                }
            }
        }

        /// <summary>
        /// 导出日志
        /// </summary>
        public void ExportLogs(string filePath, string format = "json")
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("文件路径不能为空", nameof(filePath));

            Flush(); // 确保所有数据都已写入

            var logEntries = new List<LogEntry>();
            
            // 读取所有相关的日志文件
            var pattern = _fileName + "_*" + _fileExtension;
            // Rotated names end in yyyyMMdd_HHmmss, so ordering by name is chronological, oldest
            // first, with the current file last.
            var logFiles = Directory.GetFiles(_directory, pattern).OrderBy(f => f).Append(_filePath);

            foreach (var logFile in logFiles)
            {
                try
                {
                    // Splitting on '\n' alone leaves a trailing '\r' on Windows line endings;
                    // TryParseLogEntry trims it from the message.
                    var lines = File.ReadAllText(logFile, Encoding.UTF8).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        if (TryParseLogEntry(line, out var entry))
                        {
                            logEntries.Add(entry);
                        }
                    }
                }
                catch (Exception)
                {
                    // 忽略文件读取错误
                }
            }

            // 根据格式导出
            switch (format.ToLowerInvariant())
            {
                case "json":
                    ExportToJson(filePath, logEntries);
                    break;
                case "text":
                    ExportToText(filePath, logEntries);
                    break;
                case "csv":
                    ExportToCsv(filePath, logEntries);
                    break;
                default:
                    throw new ArgumentException($"不支持的导出格式: {format}", nameof(format));
            }
        }

        /// <summary>
        /// 获取统计信息
        /// </summary>
        public LogStatistics GetStatistics()
        {
            lock (_lockObject)
            {
                var stats = new LogStatistics
                {
                    TotalLogs = _totalLogsWritten
                };

                // 添加文件统计信息
                var pattern = _fileName + "_*" + _fileExtension;
                var logFiles = Directory.GetFiles(_directory, pattern);
                
                if (logFiles.Length > 0)
                {
                    // Only rotated files are considered; the current file is not, and with no
                    // rotated files both times stay unset.
                    var firstFile = logFiles.OrderBy(f => f).First();
                    var lastFile = logFiles.OrderBy(f => f).Last();

                    try
                    {
                        stats.FirstLogTime = File.GetCreationTime(firstFile);
                        stats.LastLogTime = File.GetLastWriteTime(lastFile);
                    }
                    catch
                    {
                        // 忽略时间读取错误
                    }
                }

                return stats;
            }
        }

        /// <summary>
        /// 获取最近的日志历史
        /// </summary>
        public IEnumerable<LogEntry> GetLogHistory(int maxCount = 1000)
        {
            Flush();

            var result = new List<LogEntry>();
            var pattern = _fileName + "_*" + _fileExtension;
            // The current file is read first, then rotated files in descending name order, newest first.
            var logFiles = new[] { _filePath }.Concat(Directory.GetFiles(_directory, pattern).OrderByDescending(f => f));

            foreach (var logFile in logFiles)
            {
                // A maxCount of zero or less returns an empty result because this check stops
                // before any file is read.
                if (result.Count >= maxCount) break;

                try
                {
                    var lines = File.ReadAllText(logFile, Encoding.UTF8).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // Lines are reversed so each file contributes its last entries first, giving a
                    // newest-first result.
                    foreach (var line in lines.Reverse()) // 从最新开始
                    {
                        if (result.Count >= maxCount) break;
                        
                        if (TryParseLogEntry(line, out var entry))
                        {
                            result.Add(entry);
                        }
                    }
                }
                catch (Exception)
                {
                    // 忽略文件读取错误
                }
            }

            return result.Take(maxCount);
        }

        private bool ShouldProcessEntry(LogEntry entry)
        {
            // Level and category match by equality, so a Warning filter excludes Error entries
            // rather than acting as a minimum.
            if (_levelFilter.HasValue && entry.Level != _levelFilter.Value)
                return false;

            if (_categoryFilter.HasValue && entry.Category != _categoryFilter.Value)
                return false;

            // An entry with a null Module passes the module filter, because the null-conditional
            // comparison yields null, not false; matching is a case-insensitive substring test.
            if (!string.IsNullOrEmpty(_moduleFilter) &&
                entry.Module?.Contains(_moduleFilter, StringComparison.OrdinalIgnoreCase) == false)
                return false;

            return true;
        }


        /// <summary>
        /// 文件轮转
        /// </summary>
        private void RotateFiles()
        {
            try
            {
                // 查找现有的日志文件
                var pattern = _fileName + "_*" + _fileExtension;
                var existingFiles = Directory.GetFiles(_directory, pattern)
                    .OrderBy(f => f)
                    .ToList();

                // 如果文件数量达到上限，删除最旧的文件
                if (existingFiles.Count >= _maxFileCount)
                {
                    // Deletes enough of the oldest files to leave room for the new one: with 5
                    // existing and a limit of 5, Take(1) removes one, leaving 4 plus the file
                    // about to be renamed.
                    var filesToDelete = existingFiles.Take(existingFiles.Count - _maxFileCount + 1);
                    foreach (var file in filesToDelete)
                    {
                        File.Delete(file);
                    }
                }

                // 生成新的文件名（包含时间戳）
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var rotatedFileName = $"{_fileName}_{timestamp}{_fileExtension}";
                var rotatedFilePath = Path.Combine(_directory, rotatedFileName);

                // 将当前文件重命名为轮转文件
                if (File.Exists(_filePath))
                {
                    File.Move(_filePath, rotatedFilePath);
                }
            }
            catch (Exception)
            {
                // 文件轮转失败，继续使用当前文件
            }
        }

        /// <summary>
        /// 解析日志条目
        /// </summary>
        private bool TryParseLogEntry(string line, out LogEntry entry)
        {
            entry = new LogEntry();
            
            try
            {
                // 简化的文本格式解析
                // 格式：[时间] [级别] [模块] 消息...
                var parts = line.Split(']', 4);
                if (parts.Length >= 4)
                {
                    entry.Timestamp = DateTime.Parse(parts[0].TrimStart('['));
                    // Category is not parsed, so re-read entries keep the LogEntry default
                    // category; an unknown level name throws and the line is rejected.
                    entry.Level = Enum.Parse<LogLevel>(parts[1].TrimStart(' ', '['));
                    entry.Module = parts[2].TrimStart(' ', '[');
                    entry.Message = parts[3].Trim();
                    return true;
                }
            }
            catch
            {
                // 解析失败
            }

            return false;
        }

        /// <summary>
        /// 导出为JSON格式
        /// </summary>
        private void ExportToJson(string filePath, IEnumerable<LogEntry> entries)
        {
            // Casting to object makes the serializer use each entry's runtime type; the relaxed
            // encoder writes non-ASCII text such as Chinese as-is instead of escape sequences.
            var json = System.Text.Json.JsonSerializer.Serialize(entries.Cast<object>(), new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new ExceptionJsonConverter() },
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            File.WriteAllText(filePath, json, Encoding.UTF8);
        }

        /// <summary>
        /// 导出为文本格式
        /// </summary>
        private void ExportToText(string filePath, IEnumerable<LogEntry> entries)
        {
            var lines = entries.Select(entry => entry.ToText());
            File.WriteAllLines(filePath, lines, Encoding.UTF8);
        }

        /// <summary>
        /// 导出为CSV格式
        /// </summary>
        private void ExportToCsv(string filePath, IEnumerable<LogEntry> entries)
        {
            var lines = new List<string>
            {
                "Timestamp,Level,Category,Module,Message,Exception"
            };

            foreach (var entry in entries)
            {
                // Message and exception text are quoted with inner quotes doubled, so He said "hi"
                // becomes "He said ""hi""".
                var line = $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}," +
                          $"{entry.Level}," +
                          $"{entry.Category}," +
                          $"{entry.Module ?? ""}," +
                          $"\"{entry.Message?.Replace("\"", "\"\"") ?? ""}\"," +
                          $"\"{entry.Exception?.Message?.Replace("\"", "\"\"") ?? ""}\"";
                lines.Add(line);
            }

            File.WriteAllLines(filePath, lines, Encoding.UTF8);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Any text Flush fails to write is discarded by the following Clear.
            Flush();
            _buffer.Clear();
        }
    }
}
