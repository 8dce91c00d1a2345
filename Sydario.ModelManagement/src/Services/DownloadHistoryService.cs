/*
 * Keeps a list of model download records in memory and mirrors it to a JSON file. It loads that
 * file once in the constructor and rewrites the whole file after each change. Every read and write
 * of the list happens inside a lock on one shared object. Each mutating method calls
 * SaveDownloadHistory while still holding that lock, so the file and the list change together. The
 * Task-returning methods run synchronously, and queries return new lists sorted newest StartTime
 * first. Export and import move records to and from other JSON files, and import merges by Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.ModelManagement.Services
{
    /// <summary>
    /// 下载历史服务实现
    /// </summary>
    public class DownloadHistoryService : IDownloadHistoryService
    {
        /// <summary>
        /// Full path of download_history.json inside the config directory. LoadDownloadHistory
        /// reads it once, and SaveDownloadHistory overwrites it after each change.
        /// </summary>
        private readonly string _historyFilePath;
        /// <summary>
        /// In-memory copy of all records. The list instance never changes, only its contents, and
        /// those are touched only while _lockObject is held.
        /// </summary>
        private readonly List<DownloadHistory> _downloadHistory;
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Guards both _downloadHistory and the writes to _historyFilePath, so one thread cannot
        /// change the list while another thread is saving it.
        /// </summary>
        private readonly object _lockObject = new();

        public DownloadHistoryService(IWslContainerdLogger logger, string? configDirectory = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // With no directory given, the file lives under config/model-management beside the
            // application's base directory. CreateDirectory does nothing when the folder already
            // exists.
            var configDir = configDirectory ?? Path.Combine(AppContext.BaseDirectory, "config", "model-management");
            Directory.CreateDirectory(configDir);
            
            _historyFilePath = Path.Combine(configDir, "download_history.json");
            // Loading runs here, before any other member can be called, so no lock is needed yet.
            _downloadHistory = LoadDownloadHistory();
        }

        public async Task<bool> AddDownloadHistoryAsync(DownloadHistory history)
        {
            try
            {
                lock (_lockObject)
                {
                    // The caller's object itself is stamped and stored. No Id check is made, so an
                    // Id already in the list is added again, and Update and Delete then act on the
                    // first match only.
                    history.UpdatedAt = DateTime.UtcNow;
                    _downloadHistory.Add(history);
                    // SaveDownloadHistory logs and swallows its own errors. A failed write
                    // therefore still leaves the record in memory, and this method returns true.
                    SaveDownloadHistory();
                }
                
                // Awaiting a completed task keeps the async signature while all the work runs
                // synchronously.
                await Task.CompletedTask;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "添加下载历史记录失败");
                return false;
            }
        }

        public async Task<bool> UpdateDownloadHistoryAsync(DownloadHistory history)
        {
            try
            {
                lock (_lockObject)
                {
                    // An unknown Id leaves the list and file untouched, and the method still
                    // returns true.
                    var existing = _downloadHistory.FirstOrDefault(h => h.Id == history.Id);
                    if (existing != null)
                    {
                        history.UpdatedAt = DateTime.UtcNow;
                        var index = _downloadHistory.IndexOf(existing);
                        // The new object replaces the old one at the same index, so list order,
                        // and with it the order in the saved file, is kept.
                        _downloadHistory[index] = history;
                        SaveDownloadHistory();
                    }
                }
                
                await Task.CompletedTask;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "更新下载历史记录失败");
                return false;
            }
        }

        public async Task<List<DownloadHistory>> GetAllDownloadHistoryAsync()
        {
            await Task.CompletedTask;
            
            lock (_lockObject)
            {
                // ToList builds the result inside the lock, so the caller can enumerate it after
                // the lock is released without seeing later additions or removals.
                return _downloadHistory.OrderByDescending(h => h.StartTime).ToList();
            }
        }

        public async Task<List<DownloadHistory>> GetDownloadHistoryByModelAsync(string modelName)
        {
            await Task.CompletedTask;
            
            lock (_lockObject)
            {
                // Model names match ignoring case, so a query for "ModelA" also returns entries
                // stored as "modela".
                return _downloadHistory
                    .Where(h => string.Equals(h.ModelName, modelName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(h => h.StartTime)
                    .ToList();
            }
        }

        public async Task<List<DownloadHistory>> GetDownloadHistoryByDateRangeAsync(DateTime startDate, DateTime endDate)
        {
            await Task.CompletedTask;
            
            lock (_lockObject)
            {
                // Both bounds are inclusive and are compared directly with StartTime. If startDate
                // is after endDate, nothing matches.
                return _downloadHistory
                    .Where(h => h.StartTime >= startDate && h.StartTime <= endDate)
                    .OrderByDescending(h => h.StartTime)
                    .ToList();
            }
        }

        public async Task<List<DownloadHistory>> GetRecentDownloadHistoryAsync(int count = 10)
        {
            await Task.CompletedTask;
            
            lock (_lockObject)
            {
                // Sorting first makes Take keep the newest entries. A count of zero or less yields
                // an empty list.
                return _downloadHistory
                    .OrderByDescending(h => h.StartTime)
                    .Take(count)
                    .ToList();
            }
        }

        public async Task<List<DownloadHistory>> GetSuccessfulDownloadsAsync()
        {
            await Task.CompletedTask;
            
            lock (_lockObject)
            {
                // Only the Completed state counts here. Cancelled entries appear in neither this
                // query nor the failed one.
                return _downloadHistory
                    .Where(h => h.State == DownloadState.Completed)
                    .OrderByDescending(h => h.StartTime)
                    .ToList();
            }
        }

        public async Task<List<DownloadHistory>> GetFailedDownloadsAsync()
        {
            await Task.CompletedTask;
            
            lock (_lockObject)
            {
                return _downloadHistory
                    .Where(h => h.State == DownloadState.Failed)
                    .OrderByDescending(h => h.StartTime)
                    .ToList();
            }
        }

        public async Task<bool> DeleteDownloadHistoryAsync(string historyId)
        {
            try
            {
                lock (_lockObject)
                {
                    // Only the first entry with this Id is removed. A missing Id returns true
                    // without saving.
                    var history = _downloadHistory.FirstOrDefault(h => h.Id == historyId);
                    if (history != null)
                    {
                        _downloadHistory.Remove(history);
                        SaveDownloadHistory();
                    }
                }
                
                await Task.CompletedTask;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除下载历史记录失败");
                return false;
            }
        }

        public async Task<bool> DeleteDownloadHistoryByModelAsync(string modelName)
        {
            try
            {
                lock (_lockObject)
                {
                    // The matches are copied to a list first, because removing from
                    // _downloadHistory while still enumerating the Where query would throw.
                    var toRemove = _downloadHistory
                        .Where(h => string.Equals(h.ModelName, modelName, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    
                    foreach (var history in toRemove)
                    {
                        _downloadHistory.Remove(history);
                    }
                    
                    // The file is rewritten even when no entry matched.
                    SaveDownloadHistory();
                }
                
                await Task.CompletedTask;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除模型下载历史记录失败");
                return false;
            }
        }

        public async Task<bool> ClearAllDownloadHistoryAsync()
        {
            try
            {
                lock (_lockObject)
                {
                    _downloadHistory.Clear();
                    SaveDownloadHistory();
                }
                
                await Task.CompletedTask;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "清空下载历史记录失败");
                return false;
            }
        }

        public async Task<DownloadStatistics> GetDownloadStatisticsAsync()
        {
            await Task.CompletedTask;
            
            lock (_lockObject)
            {
                var stats = new DownloadStatistics();
                
                // An empty history returns a fresh DownloadStatistics holding whatever defaults
                // that type sets.
                if (_downloadHistory.Count == 0)
                {
                    return stats;
                }

                stats.TotalDownloads = _downloadHistory.Count;
                stats.SuccessfulDownloads = _downloadHistory.Count(h => h.State == DownloadState.Completed);
                stats.FailedDownloads = _downloadHistory.Count(h => h.State == DownloadState.Failed);
                stats.CancelledDownloads = _downloadHistory.Count(h => h.State == DownloadState.Cancelled);

                var successfulDownloads = _downloadHistory.Where(h => h.State == DownloadState.Completed).ToList();
                
                if (successfulDownloads.Count > 0)
                {
                    // Total size counts only completed downloads; failed and cancelled entries add
                    // nothing.
                    stats.TotalDownloadSize = successfulDownloads.Sum(h => h.FileSize);
                    
                    // Averages use only completed entries that have a Duration, so both divisors
                    // are at least one. For example, durations of 10 s and 30 s with speeds 5 and
                    // 15 give an AverageDownloadTime of 20 seconds and an AverageDownloadSpeed of
                    // 10.
                    var downloadsWithTime = successfulDownloads.Where(h => h.Duration.HasValue).ToList();
                    if (downloadsWithTime.Count > 0)
                    {
                        var totalSeconds = downloadsWithTime.Sum(h => h.Duration!.Value.TotalSeconds);
                        stats.AverageDownloadTime = totalSeconds / downloadsWithTime.Count;
                        
                        var totalSpeed = downloadsWithTime.Sum(h => h.DownloadSpeed);
                        // This is the plain mean of the stored per-download speeds, not total size
                        // divided by total time, so each download weighs the same whatever its
                        // size.
                        stats.AverageDownloadSpeed = totalSpeed / downloadsWithTime.Count;
                    }
                }

                return stats;
            }
        }

        public async Task<bool> ExportDownloadHistoryAsync(string filePath, DateTime? startDate = null, DateTime? endDate = null)
        {
            try
            {
                // The sorted snapshot is taken under the lock inside GetAllDownloadHistoryAsync.
                // Filtering, serializing and writing then run without holding the lock.
                var history = await GetAllDownloadHistoryAsync();
                
                if (startDate.HasValue || endDate.HasValue)
                {
                    // Either bound may be null and is then ignored. Given bounds are inclusive, as
                    // in GetDownloadHistoryByDateRangeAsync.
                    history = history.Where(h =>
                        (!startDate.HasValue || h.StartTime >= startDate.Value) &&
                        (!endDate.HasValue || h.StartTime <= endDate.Value)).ToList();
                }

                // Uses the same indented camelCase settings as SaveDownloadHistory, so an exported
                // file can be read back by ImportDownloadHistoryAsync.
                var json = JsonSerializer.Serialize(history, new JsonSerializerOptions 
                { 
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                // A bare file name has an empty directory part. In that case nothing is created,
                // and the file is written relative to the current working directory.
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                await File.WriteAllTextAsync(filePath, json);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "导出下载历史失败");
                return false;
            }
        }

        public async Task<bool> ImportDownloadHistoryAsync(string filePath)
        {
            try
            {
                // A missing file returns false without logging anything.
                if (!File.Exists(filePath))
                {
                    return false;
                }

                var json = await File.ReadAllTextAsync(filePath);
                // Case-insensitive names let the camelCase files written by this class map onto
                // the model's properties.
                var importedHistory = JsonSerializer.Deserialize<List<DownloadHistory>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // A file holding just JSON null deserializes to null and counts as a failed
                // import.
                if (importedHistory == null)
                {
                    return false;
                }

                lock (_lockObject)
                {
                    // Ids are collected before merging, so records already present are skipped.
                    // Duplicate Ids within the imported file itself are all added, and imported
                    // records keep their own UpdatedAt values.
                    var existingIds = _downloadHistory.Select(h => h.Id).ToHashSet();
                    var newItems = importedHistory.Where(h => !existingIds.Contains(h.Id)).ToList();
                    
                    _downloadHistory.AddRange(newItems);
                    SaveDownloadHistory();
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "导入下载历史失败");
                return false;
            }
        }

        /// <summary>
        /// Runs only from the constructor.
        /// </summary>
        private List<DownloadHistory> LoadDownloadHistory()
        {
            try
            {
                // No file yet means an empty history; the next save creates the file.
                if (!File.Exists(_historyFilePath))
                {
                    return new List<DownloadHistory>();
                }

                var json = File.ReadAllText(_historyFilePath);
                var history = JsonSerializer.Deserialize<List<DownloadHistory>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                return history ?? new List<DownloadHistory>();
            }
            catch (Exception ex)
            {
                // Unreadable or malformed JSON is logged and replaced by an empty list, and the
                // next save writes that list over the existing file.
                _logger.LogError(ex, "加载下载历史记录失败");
                return new List<DownloadHistory>();
            }
        }

        /// <summary>
        /// Every caller holds _lockObject when calling this, so the list cannot change mid-write.
        /// The whole list is rewritten each time.
        /// </summary>
        private void SaveDownloadHistory()
        {
            try
            {
                var json = JsonSerializer.Serialize(_downloadHistory, new JsonSerializerOptions 
                { 
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });
                File.WriteAllText(_historyFilePath, json);
            }
            catch (Exception ex)
            {
                // Errors stop here and never reach the caller, so the public methods cannot tell a
                // failed write from a successful one.
                _logger.LogError(ex, "保存下载历史记录失败");
            }
        }
    }
}
