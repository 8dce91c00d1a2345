using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sydario.Memory.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace Sydario.Memory.Async;

/// <summary>
/// 异步处理状态
/// </summary>
public enum AsyncProcessingStatus
{
    /// <summary>
    /// 等待处理
    /// </summary>
    Pending,
    
    /// <summary>
    /// 处理中
    /// </summary>
    InProgress,
    
    /// <summary>
    /// 处理完成
    /// </summary>
    Completed,
    
    /// <summary>
    /// 处理失败
    /// </summary>
    Failed,
    
    /// <summary>
    /// 处理被取消
    /// </summary>
    Cancelled,
    
    /// <summary>
    /// 处理超时
    /// </summary>
    Timeout
}

/// <summary>
/// 记忆异步处理器接口
/// </summary>
public interface IMemoryAsyncProcessor
{
    /// <summary>
    /// 异步处理记忆存储
    /// </summary>
    /// <param name="memory">记忆项</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>处理结果</returns>
    Task<AsyncProcessingResult> ProcessMemoryAsync(MemoryItem memory, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 异步批量处理记忆存储
    /// </summary>
    /// <param name="memories">记忆项列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>批量处理结果</returns>
    Task<BatchProcessingResult> ProcessMemoriesBatchAsync(IEnumerable<MemoryItem> memories, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 异步处理记忆检索
    /// </summary>
    /// <param name="query">查询请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>检索结果</returns>
    Task<AsyncRetrievalResult> ProcessRetrievalAsync(MemoryQuery query, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 异步处理记忆更新
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="updates">更新内容</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>更新结果</returns>
    Task<AsyncUpdateResult> ProcessUpdateAsync(string memoryId, MemoryUpdate updates, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 异步处理记忆删除
    /// </summary>
    /// <param name="memoryId">记忆ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除结果</returns>
    Task<AsyncDeleteResult> ProcessDeleteAsync(string memoryId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取处理状态
    /// </summary>
    /// <param name="operationId">操作ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>处理状态</returns>
    Task<AsyncProcessingStatus> GetProcessingStatusAsync(string operationId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 取消处理操作
    /// </summary>
    /// <param name="operationId">操作ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功取消</returns>
    Task<bool> CancelOperationAsync(string operationId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取处理队列状态
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>队列状态</returns>
    Task<ProcessingQueueStatus> GetQueueStatusAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// 异步处理结果
/// </summary>
public class AsyncProcessingResult
{
    /// <summary>
    /// 操作ID
    /// </summary>
    public string OperationId { get; set; } = string.Empty;
    
    /// <summary>
    /// 处理状态
    /// </summary>
    public AsyncProcessingStatus Status { get; set; }
    
    /// <summary>
    /// 记忆ID
    /// </summary>
    public string MemoryId { get; set; } = string.Empty;
    
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    
    /// <summary>
    /// 处理时长
    /// </summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : null;
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// 处理进度（0-100）
    /// </summary>
    public int Progress { get; set; }
    
    /// <summary>
    /// 处理步骤详情
    /// </summary>
    public List<ProcessingStep>? Steps { get; set; }
}

/// <summary>
/// 批量处理结果
/// </summary>
public class BatchProcessingResult
{
    /// <summary>
    /// 批次ID
    /// </summary>
    public string BatchId { get; set; } = string.Empty;
    
    /// <summary>
    /// 处理状态
    /// </summary>
    public AsyncProcessingStatus Status { get; set; }
    
    /// <summary>
    /// 总项目数
    /// </summary>
    public int TotalItems { get; set; }
    
    /// <summary>
    /// 成功处理数
    /// </summary>
    public int SuccessfulItems { get; set; }
    
    /// <summary>
    /// 失败项目数
    /// </summary>
    public int FailedItems { get; set; }
    
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    
    /// <summary>
    /// 处理时长
    /// </summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : null;
    
    /// <summary>
    /// 处理进度（0-100）
    /// </summary>
    public int Progress { get; set; }
    
    /// <summary>
    /// 单项目处理结果
    /// </summary>
    public List<AsyncProcessingResult> Results { get; set; } = new();
    
    /// <summary>
    /// 错误列表
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// 异步检索结果
/// </summary>
public class AsyncRetrievalResult
{
    /// <summary>
    /// 操作ID
    /// </summary>
    public string OperationId { get; set; } = string.Empty;
    
    /// <summary>
    /// 处理状态
    /// </summary>
    public AsyncProcessingStatus Status { get; set; }
    
    /// <summary>
    /// 检索到的记忆项
    /// </summary>
    public List<MemoryItem>? Memories { get; set; }
    
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    
    /// <summary>
    /// 处理时长
    /// </summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : null;
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// 处理进度（0-100）
    /// </summary>
    public int Progress { get; set; }
    
    /// <summary>
    /// 总检索数量
    /// </summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// 异步更新结果
/// </summary>
public class AsyncUpdateResult
{
    /// <summary>
    /// 操作ID
    /// </summary>
    public string OperationId { get; set; } = string.Empty;
    
    /// <summary>
    /// 处理状态
    /// </summary>
    public AsyncProcessingStatus Status { get; set; }
    
    /// <summary>
    /// 记忆ID
    /// </summary>
    public string MemoryId { get; set; } = string.Empty;
    
    /// <summary>
    /// 更新后的记忆项
    /// </summary>
    public MemoryItem? UpdatedMemory { get; set; }
    
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    
    /// <summary>
    /// 处理时长
    /// </summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : null;
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// 处理进度（0-100）
    /// </summary>
    public int Progress { get; set; }
}

/// <summary>
/// 异步删除结果
/// </summary>
public class AsyncDeleteResult
{
    /// <summary>
    /// 操作ID
    /// </summary>
    public string OperationId { get; set; } = string.Empty;
    
    /// <summary>
    /// 处理状态
    /// </summary>
    public AsyncProcessingStatus Status { get; set; }
    
    /// <summary>
    /// 记忆ID
    /// </summary>
    public string MemoryId { get; set; } = string.Empty;
    
    /// <summary>
    /// 是否删除成功
    /// </summary>
    public bool Deleted { get; set; }
    
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    
    /// <summary>
    /// 处理时长
    /// </summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : null;
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// 处理进度（0-100）
    /// </summary>
    public int Progress { get; set; }
}

/// <summary>
/// 处理步骤
/// </summary>
public class ProcessingStep
{
    /// <summary>
    /// 步骤名称
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// 步骤描述
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// 步骤状态
    /// </summary>
    public AsyncProcessingStatus Status { get; set; }
    
    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    
    /// <summary>
    /// 处理时长
    /// </summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : null;
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// 处理进度（0-100）
    /// </summary>
    public int Progress { get; set; }
}

/// <summary>
/// 处理队列状态
/// </summary>
public class ProcessingQueueStatus
{
    /// <summary>
    /// 队列名称
    /// </summary>
    public string QueueName { get; set; } = string.Empty;
    
    /// <summary>
    /// 等待处理的项目数
    /// </summary>
    public int PendingCount { get; set; }
    
    /// <summary>
    /// 处理中的项目数
    /// </summary>
    public int ProcessingCount { get; set; }
    
    /// <summary>
    /// 已完成的项目数
    /// </summary>
    public int CompletedCount { get; set; }
    
    /// <summary>
    /// 失败的项目数
    /// </summary>
    public int FailedCount { get; set; }
    
    /// <summary>
    /// 队列最大容量
    /// </summary>
    public int MaxCapacity { get; set; }
    
    /// <summary>
    /// 队列利用率
    /// </summary>
    public double UtilizationRate => MaxCapacity > 0 ? (double)(PendingCount + ProcessingCount) / MaxCapacity : 0;
    
    /// <summary>
    /// 平均处理时间
    /// </summary>
    public TimeSpan AverageProcessingTime { get; set; }
    
    /// <summary>
    /// 最后更新时间
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// 记忆更新请求
/// </summary>
public class MemoryUpdate
{
    /// <summary>
    /// 更新内容
    /// </summary>
    public string? Content { get; set; }
    
    /// <summary>
    /// 元数据更新
    /// </summary>
    public Dictionary<string, object>? Metadata { get; set; }
    
    /// <summary>
    /// 标签更新
    /// </summary>
    public List<string>? Tags { get; set; }
    
    /// <summary>
    /// 重要性更新
    /// </summary>
    public int? Importance { get; set; }
    
    /// <summary>
    /// 过期时间更新
    /// </summary>
    public DateTime? ExpirationTime { get; set; }
    
    /// <summary>
    /// 是否强制更新
    /// </summary>
    public bool ForceUpdate { get; set; } = false;
}
