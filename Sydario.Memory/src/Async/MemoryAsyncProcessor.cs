/*
 * Runs memory store, batch store, retrieval, update and delete requests behind one SemaphoreSlim
 * that caps concurrent work at the processor count, and returns a result object carrying status,
 * progress and timing for each. Only ProcessMemoryAsync registers its result and a linked
 * CancellationTokenSource in the shared dictionaries, so status lookup, cancellation and queue
 * counts cover store operations only. ProcessMemoriesBatchAsync fans out to ProcessMemoryAsync and
 * tallies the outcomes under a lock. An hourly timer drops store results that finished more than
 * an hour earlier. Most errors end up in the returned result rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Sydario.Memory.Core;
using Sydario.Memory.Models;
using Sydario.Memory.Storage;
using Microsoft.Extensions.Logging;

namespace Sydario.Memory.Async;

/// <summary>
/// 记忆异步处理器实现
/// </summary>
public class MemoryAsyncProcessor : IMemoryAsyncProcessor
{
    private readonly IMemoryManager _memoryManager;
    private readonly IMemoryStorage _storage;
    private readonly IMemoryVectorStorage _vectorStorage;
    private readonly ILogger<MemoryAsyncProcessor> _logger;
    
    // 活跃操作管理
    private readonly ConcurrentDictionary<string, AsyncProcessingResult> _activeOperations = new();
    /// <summary>
    /// Holds one linked token source per running store operation, keyed by operation ID.
    /// CancelOperationAsync uses it to signal the work, and ProcessMemoryAsync removes the entry in
    /// its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _operationCancellations = new();
    /// <summary>
    /// Shared by all four operation kinds, so on an 8-core machine at most 8 stores, retrievals,
    /// updates and deletes run at once in total, and batch items count against the same limit.
    /// </summary>
    private readonly SemaphoreSlim _processingSemaphore;
    /// <summary>
    /// The first callback fires one hour after construction and then every hour on a thread-pool
    /// thread, so a finished result stays queryable for roughly one to two hours.
    /// </summary>
    private readonly Timer _cleanupTimer;

    public MemoryAsyncProcessor(
        IMemoryManager memoryManager,
        IMemoryStorage storage,
        IMemoryVectorStorage vectorStorage,
        ILogger<MemoryAsyncProcessor> logger)
    {
        // Every dependency is required; a null argument throws ArgumentNullException before any
        // field or the timer is set up.
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _vectorStorage = vectorStorage ?? throw new ArgumentNullException(nameof(vectorStorage));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // 初始化处理信号量（限制并发处理数量）
        _processingSemaphore = new SemaphoreSlim(Environment.ProcessorCount, Environment.ProcessorCount);
        
        // 初始化清理定时器（每小时清理一次）
        _cleanupTimer = new Timer(CleanupCompletedOperations, null, 
            TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    public async Task<AsyncProcessingResult> ProcessMemoryAsync(MemoryItem memory, CancellationToken cancellationToken = default)
    {
        var operationId = Guid.NewGuid().ToString();
        var result = new AsyncProcessingResult
        {
            OperationId = operationId,
            Status = AsyncProcessingStatus.Pending,
            StartedAt = DateTime.UtcNow
        };

        // Linking means that either the caller's token or CancelOperationAsync can stop this
        // operation, and cancelling the linked source leaves the caller's own token untouched.
        var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Both entries are registered before the semaphore wait, so an operation still queued for
        // a permit can already be queried and cancelled by its ID.
        _operationCancellations.TryAdd(operationId, operationCts);
        // Reassigning the parameter makes the semaphore wait, every step check and every inner
        // await observe the linked token instead of the caller's.
        cancellationToken = operationCts.Token;
        _activeOperations.TryAdd(operationId, result);

        // The permit is released only if WaitAsync actually returned; releasing after a cancelled
        // wait would push the count above its maximum, and SemaphoreSlim throws
        // SemaphoreFullException in that case.
        var acquired = false;
        try
        {
            // 等待处理许可
            await _processingSemaphore.WaitAsync(cancellationToken);
            acquired = true;
            
            // A cancel request made by CancelOperationAsync during the wait stops the work here.
            cancellationToken.ThrowIfCancellationRequested();
            result.Status = AsyncProcessingStatus.InProgress;
            
            // 模拟异步处理步骤
            var steps = new List<ProcessingStep>
            {
                new ProcessingStep { Name = "验证记忆项", Description = "验证记忆项的有效性", Status = AsyncProcessingStatus.Pending },
                new ProcessingStep { Name = "生成嵌入", Description = "为记忆内容生成向量嵌入", Status = AsyncProcessingStatus.Pending },
                new ProcessingStep { Name = "存储记忆", Description = "将记忆存储到数据库", Status = AsyncProcessingStatus.Pending },
                new ProcessingStep { Name = "存储向量", Description = "将向量嵌入存储到向量数据库", Status = AsyncProcessingStatus.Pending },
                new ProcessingStep { Name = "完成处理", Description = "完成记忆存储处理", Status = AsyncProcessingStatus.Pending }
            };

            result.Steps = steps;
            // Progress then moves through 20, 40, 70, 90 and 100 as each of the five steps
            // completes; a failure leaves it at the last value reached.
            result.Progress = 0;

            // 步骤1：验证记忆项
            await ExecuteStepAsync(steps[0], async () =>
            {
                // A null memory makes this line throw NullReferenceException, which the outer
                // catch reports as Failed with that exception's message.
                if (string.IsNullOrEmpty(memory.Content))
                    throw new ArgumentException("记忆内容不能为空");
                if (string.IsNullOrEmpty(memory.UserId))
                    throw new ArgumentException("用户ID不能为空");
                
                await Task.CompletedTask;
            }, cancellationToken);
            
            result.Progress = 20;

            // 步骤2：生成嵌入（模拟）
            await ExecuteStepAsync(steps[1], async () =>
            {
                await Task.Delay(100, cancellationToken); // 模拟延迟
                await Task.CompletedTask;
            }, cancellationToken);
            
            result.Progress = 40;

            // 步骤3：存储记忆
            await ExecuteStepAsync(steps[2], async () =>
            {
                // The ID returned by the memory manager becomes the result's MemoryId; until this
                // step finishes, MemoryId stays an empty string.
                var stored = await _memoryManager.StoreMemoryAsync(memory, cancellationToken);
                result.MemoryId = stored;
            }, cancellationToken);
            
            result.Progress = 70;

            // 步骤4：存储向量（模拟）
            await ExecuteStepAsync(steps[3], async () =>
            {
                await Task.Delay(50, cancellationToken); // 模拟延迟
                await Task.CompletedTask;
            }, cancellationToken);
            
            result.Progress = 90;

            // 步骤5：完成处理
            await ExecuteStepAsync(steps[4], async () =>
            {
                // Completion is set inside the last step, so Status becomes Completed only after
                // every earlier step has succeeded.
                result.Progress = 100;
                result.Status = AsyncProcessingStatus.Completed;
                result.CompletedAt = DateTime.UtcNow;
                
                await Task.CompletedTask;
            }, cancellationToken);

            _logger.LogInformation("记忆异步处理完成: {OperationId}, 记忆ID: {MemoryId}", 
                operationId, result.MemoryId);
        }
        catch (OperationCanceledException)
        {
            // Reached both when the caller's token fires and when CancelOperationAsync cancels the
            // linked source, including while the operation is still waiting for a permit.
            result.Status = AsyncProcessingStatus.Cancelled;
            result.CompletedAt = DateTime.UtcNow;
            _logger.LogWarning("记忆异步处理被取消: {OperationId}", operationId);
        }
        catch (Exception ex)
        {
            result.Status = AsyncProcessingStatus.Failed;
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.UtcNow;
            _logger.LogError(ex, "记忆异步处理失败: {OperationId}", operationId);
        }
        finally
        {
            if (acquired)
                _processingSemaphore.Release();
            // The token source is removed before it is disposed, which narrows the window in which
            // CancelOperationAsync can find a disposed source; the result itself stays in
            // _activeOperations until cleanup removes it.
            _operationCancellations.TryRemove(operationId, out _);
            operationCts.Dispose();
        }

        return result;
    }

    public async Task<BatchProcessingResult> ProcessMemoriesBatchAsync(IEnumerable<MemoryItem> memories, CancellationToken cancellationToken = default)
    {
        var batchId = Guid.NewGuid().ToString();
        // The input is materialized once so that TotalItems and the per-item indexes refer to the
        // same list; an empty list completes at once with zero counts.
        var memoryList = memories.ToList();
        var result = new BatchProcessingResult
        {
            BatchId = batchId,
            Status = AsyncProcessingStatus.Pending,
            TotalItems = memoryList.Count,
            StartedAt = DateTime.UtcNow
        };

        _logger.LogInformation("开始批量处理记忆: {BatchId}, 数量: {Count}", batchId, memoryList.Count);

        try
        {
            result.Status = AsyncProcessingStatus.InProgress;
            
            // 并行处理记忆项
            var tasks = memoryList.Select(async (memory, index) =>
            {
                try
                {
                    var processingResult = await ProcessMemoryAsync(memory, cancellationToken);
                    // The lock serializes the list appends and counter updates made by
                    // continuations that can finish on different threads; Results ends up in
                    // completion order, not input order.
                    lock (result)
                    {
                        result.Results.Add(processingResult);
                        
                        // Cancelled items also land in the failure branch; for example, with 3
                        // items where item 1 fails validation, the counts are 2 successes and 1
                        // failure, and the error message names index 1.
                        if (processingResult.Status == AsyncProcessingStatus.Completed)
                        {
                            result.SuccessfulItems++;
                        }
                        else
                        {
                            result.FailedItems++;
                            result.Errors.Add($"记忆 {index} 处理失败: {processingResult.ErrorMessage}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    lock (result)
                    {
                        result.FailedItems++;
                        result.Errors.Add($"记忆 {index} 处理异常: {ex.Message}");
                    }
                    _logger.LogError(ex, "批量处理中单个记忆处理失败: {BatchId}, 索引: {Index}", batchId, index);
                }
            });

            // ProcessMemoryAsync catches its own exceptions and each lambda catches the rest, so
            // WhenAll normally returns without throwing and the batch ends as Completed even when
            // every item failed.
            await Task.WhenAll(tasks);

            result.Progress = 100;
            result.Status = AsyncProcessingStatus.Completed;
            result.CompletedAt = DateTime.UtcNow;

            _logger.LogInformation("批量处理完成: {BatchId}, 成功: {Success}, 失败: {Failed}", 
                batchId, result.SuccessfulItems, result.FailedItems);
        }
        catch (Exception ex)
        {
            result.Status = AsyncProcessingStatus.Failed;
            result.CompletedAt = DateTime.UtcNow;
            result.Errors.Add($"批量处理失败: {ex.Message}");
            _logger.LogError(ex, "批量处理失败: {BatchId}", batchId);
        }

        return result;
    }

    public async Task<AsyncRetrievalResult> ProcessRetrievalAsync(MemoryQuery query, CancellationToken cancellationToken = default)
    {
        var operationId = Guid.NewGuid().ToString();
        var result = new AsyncRetrievalResult
        {
            OperationId = operationId,
            Status = AsyncProcessingStatus.Pending,
            StartedAt = DateTime.UtcNow
        };

        var acquired = false;
        try
        {
            // Retrieval is not registered in _activeOperations, so its operation ID cannot be
            // queried or cancelled through this class.
            await _processingSemaphore.WaitAsync(cancellationToken);
            acquired = true;
            
            result.Status = AsyncProcessingStatus.InProgress;
            result.Progress = 10;

            // 执行检索
            var retrievalResults = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
            // Only the Memory of each retrieval result is kept, and TotalCount is the number of
            // items returned, not a count of every possible match.
            result.Memories = retrievalResults.Select(m => m.Memory).ToList();
            result.TotalCount = result.Memories.Count;
            
            result.Progress = 100;
            result.Status = AsyncProcessingStatus.Completed;
            result.CompletedAt = DateTime.UtcNow;

            _logger.LogInformation("记忆检索完成: {OperationId}, 数量: {Count}", 
                operationId, result.TotalCount);
        }
        catch (OperationCanceledException)
        {
            result.Status = AsyncProcessingStatus.Cancelled;
            result.CompletedAt = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            result.Status = AsyncProcessingStatus.Failed;
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.UtcNow;
            _logger.LogError(ex, "记忆检索失败: {OperationId}", operationId);
        }
        finally
        {
            if (acquired)
                _processingSemaphore.Release();
        }

        return result;
    }

    public async Task<AsyncUpdateResult> ProcessUpdateAsync(string memoryId, MemoryUpdate updates, CancellationToken cancellationToken = default)
    {
        var operationId = Guid.NewGuid().ToString();
        var result = new AsyncUpdateResult
        {
            OperationId = operationId,
            MemoryId = memoryId,
            Status = AsyncProcessingStatus.Pending,
            StartedAt = DateTime.UtcNow
        };

        var acquired = false;
        try
        {
            // Without a separate OperationCanceledException clause, a cancelled update is reported
            // as Failed, carrying the cancellation message.
            await _processingSemaphore.WaitAsync(cancellationToken);
            acquired = true;
            
            result.Status = AsyncProcessingStatus.InProgress;
            result.Progress = 10;

            // 获取现有记忆
            var existingMemory = await _storage.GetAsync(memoryId, cancellationToken);
            if (existingMemory == null)
                throw new ArgumentException($"记忆不存在: {memoryId}");

            result.Progress = 30;

            // 应用更新
            if (updates.Content != null)
                existingMemory.Content = updates.Content;
            
            if (updates.Metadata != null)
            {
                foreach (var kvp in updates.Metadata)
                {
                    // Metadata is merged key by key: keys in the update overwrite or add values,
                    // while keys absent from the update keep their stored values.
                    existingMemory.Metadata[kvp.Key] = kvp.Value;
                }
            }

            if (updates.Tags != null)
                existingMemory.Tags = updates.Tags.ToArray();

            if (updates.Importance.HasValue)
                existingMemory.Importance = (MemoryImportance)updates.Importance.Value;

            if (updates.ExpirationTime.HasValue)
                existingMemory.ExpirationTime = updates.ExpirationTime.Value - DateTime.UtcNow;

            result.Progress = 60;

            // 保存更新
            await _storage.UpdateAsync(existingMemory, cancellationToken);
            result.UpdatedMemory = existingMemory;

            result.Progress = 100;
            result.Status = AsyncProcessingStatus.Completed;
            result.CompletedAt = DateTime.UtcNow;

            _logger.LogInformation("记忆更新完成: {OperationId}, 记忆ID: {MemoryId}", 
                operationId, memoryId);
        }
        catch (Exception ex)
        {
            result.Status = AsyncProcessingStatus.Failed;
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.UtcNow;
            _logger.LogError(ex, "记忆更新失败: {OperationId}, 记忆ID: {MemoryId}", operationId, memoryId);
        }
        finally
        {
            if (acquired)
                _processingSemaphore.Release();
        }

        return result;
    }

    public async Task<AsyncDeleteResult> ProcessDeleteAsync(string memoryId, CancellationToken cancellationToken = default)
    {
        var operationId = Guid.NewGuid().ToString();
        var result = new AsyncDeleteResult
        {
            OperationId = operationId,
            MemoryId = memoryId,
            Status = AsyncProcessingStatus.Pending,
            StartedAt = DateTime.UtcNow
        };

        var acquired = false;
        try
        {
            await _processingSemaphore.WaitAsync(cancellationToken);
            acquired = true;
            
            result.Status = AsyncProcessingStatus.InProgress;
            result.Progress = 10;

            // 执行删除
            var deleted = await _storage.DeleteAsync(memoryId, cancellationToken);
            // A false return from storage still leaves Status as Completed; only an exception
            // makes the delete Failed.
            result.Deleted = deleted;

            result.Progress = 100;
            result.Status = AsyncProcessingStatus.Completed;
            result.CompletedAt = DateTime.UtcNow;

            _logger.LogInformation("记忆删除完成: {OperationId}, 记忆ID: {MemoryId}, 成功: {Deleted}", 
                operationId, memoryId, deleted);
        }
        catch (Exception ex)
        {
            result.Status = AsyncProcessingStatus.Failed;
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.UtcNow;
            _logger.LogError(ex, "记忆删除失败: {OperationId}, 记忆ID: {MemoryId}", operationId, memoryId);
        }
        finally
        {
            if (acquired)
                _processingSemaphore.Release();
        }

        return result;
    }

    public Task<AsyncProcessingStatus> GetProcessingStatusAsync(string operationId, CancellationToken cancellationToken = default)
    {
        // Unknown IDs and IDs already removed by cleanup both report Failed, so this result cannot
        // tell a failed store apart from a missing entry.
        if (_activeOperations.TryGetValue(operationId, out var result))
        {
            return Task.FromResult(result.Status);
        }
        
        return Task.FromResult(AsyncProcessingStatus.Failed);
    }

    /// <summary>
    /// This marks the shared result as Cancelled and signals the operation's token, so
    /// ProcessMemoryAsync stops at its next step.
    /// </summary>
    public Task<bool> CancelOperationAsync(string operationId, CancellationToken cancellationToken = default)
    {
        if (_activeOperations.TryGetValue(operationId, out var result))
        {
            // Only an operation that has not finished can be cancelled; one that is already
            // Completed, Failed or Cancelled returns false.
            if (result.Status == AsyncProcessingStatus.Pending || result.Status == AsyncProcessingStatus.InProgress)
            {
                result.Status = AsyncProcessingStatus.Cancelled;
                result.CompletedAt = DateTime.UtcNow;
                if (_operationCancellations.TryGetValue(operationId, out var operationCts))
                {
                    try
                    {
                        operationCts.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
                _logger.LogInformation("操作已取消: {OperationId}", operationId);
                return Task.FromResult(true);
            }
        }
        
        return Task.FromResult(false);
    }

    public Task<ProcessingQueueStatus> GetQueueStatusAsync(CancellationToken cancellationToken = default)
    {
        // Only entries still held for ProcessMemoryAsync are counted, and Cancelled entries fall
        // into none of the four counts.
        var pendingCount = _activeOperations.Values.Count(o => o.Status == AsyncProcessingStatus.Pending);
        var processingCount = _activeOperations.Values.Count(o => o.Status == AsyncProcessingStatus.InProgress);
        var completedCount = _activeOperations.Values.Count(o => o.Status == AsyncProcessingStatus.Completed);
        var failedCount = _activeOperations.Values.Count(o => o.Status == AsyncProcessingStatus.Failed);
        // Utilization is (pending + processing) divided by this value; with 8 cores the capacity
        // is 16, so 4 pending and 8 in progress give 0.75.
        var maxCapacity = Environment.ProcessorCount * 2; // 简单的估算

        var queueStatus = new ProcessingQueueStatus
        {
            QueueName = "MemoryProcessingQueue",
            PendingCount = pendingCount,
            ProcessingCount = processingCount,
            CompletedCount = completedCount,
            FailedCount = failedCount,
            MaxCapacity = maxCapacity,
            LastUpdated = DateTime.UtcNow
        };

        return Task.FromResult(queueStatus);
    }

    /// <summary>
    /// 执行处理步骤
    /// </summary>
    private async Task ExecuteStepAsync(ProcessingStep step, Func<Task> action, CancellationToken cancellationToken)
    {
        // Checked before each step, so a cancel between steps stops the next one from starting,
        // while a step already running stops only if its own awaits observe the token.
        cancellationToken.ThrowIfCancellationRequested();
        step.Status = AsyncProcessingStatus.InProgress;
        step.StartedAt = DateTime.UtcNow;
        
        try
        {
            await action();
            
            step.Status = AsyncProcessingStatus.Completed;
            step.CompletedAt = DateTime.UtcNow;
            step.Progress = 100;
        }
        catch (Exception ex)
        {
            step.Status = AsyncProcessingStatus.Failed;
            step.ErrorMessage = ex.Message;
            step.CompletedAt = DateTime.UtcNow;
            // Rethrowing lets ProcessMemoryAsync set the overall status, after the step has
            // recorded its own failure.
            throw;
        }
    }

    /// <summary>
    /// 清理已完成的操作
    /// </summary>
    private void CleanupCompletedOperations(object? state)
    {
        try
        {
            // Only entries with a CompletedAt older than one hour are removed; entries still
            // pending or running are never removed here.
            var cutoffTime = DateTime.UtcNow.AddHours(-1); // 保留1小时
            var operationsToRemove = _activeOperations
                .Where(kvp => kvp.Value.CompletedAt.HasValue && kvp.Value.CompletedAt.Value < cutoffTime)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var operationId in operationsToRemove)
            {
                _activeOperations.TryRemove(operationId, out _);
            }

            if (operationsToRemove.Count > 0)
            {
                _logger.LogInformation("清理了 {Count} 个已完成的异步操作", operationsToRemove.Count);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged here so that it does not escape the timer callback on the
            // thread pool.
            _logger.LogError(ex, "清理异步操作时发生错误");
        }
    }

    public void Dispose()
    {
        // Stopping the timer first keeps cleanup from running over the dictionary while it is
        // being cleared.
        _cleanupTimer?.Dispose();
        _processingSemaphore?.Dispose();
        _activeOperations.Clear();
    }
}
