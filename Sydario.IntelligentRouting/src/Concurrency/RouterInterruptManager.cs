/*
 * Tracks one task entry per session key and decides what a newly arrived message should do to that
 * task. A caller starts work with StartTask and keeps the returned token source. When another
 * message arrives, the caller asks DecideInterrupt, applies the answer with ExecuteInterruptAsync,
 * and reports the end with CompleteTask, the only place entries leave the dictionary. The decision
 * comes from keyword checks on the new message's text alone. Cancelled or merging entries stay
 * tracked until completed, but they no longer count as running.
 */
using System.Collections.Concurrent;
using WslContainerd.Logging.Abstractions;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Concurrency;

/// <summary>
/// 路由器中断管理器
/// </summary>
public class RouterInterruptManager
{
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Holds one entry per session key. A later StartTask call for the same key replaces the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveTask> _activeTasks = new();

    /// <summary>
    /// 构造函数
    /// </summary>
    public RouterInterruptManager(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 开始任务
    /// </summary>
    public CancellationTokenSource StartTask(string sessionKey, UserInput input)
    {
        var cts = new CancellationTokenSource();
        var task = new ActiveTask
        {
            SessionKey = sessionKey,
            Input = input,
            StartTime = DateTime.UtcNow,
            CancellationSource = cts,
            Status = TaskStatus.Running
        };

        // Overwrites any entry already held for the key without cancelling its token source.
        // CompleteTask's reference check keeps the older task from removing this newer entry.
        _activeTasks[sessionKey] = task;
        _logger.LogInformation("任务已启动: {0}", sessionKey);

        return cts;
    }

    /// <summary>
    /// 判断是否应该中断
    /// </summary>
    public InterruptDecision DecideInterrupt(string sessionKey, UserInput newInput)
    {
        // If there is no tracked entry, or the entry is no longer Running (cancelled, merging or
        // completed), the caller may start a new task.
        if (!_activeTasks.TryGetValue(sessionKey, out var currentTask))
        {
            return new InterruptDecision
            {
                Action = InterruptAction.Start,
                Reason = "无活动任务"
            };
        }

        if (currentTask.Status != TaskStatus.Running)
        {
            return new InterruptDecision
            {
                Action = InterruptAction.Start,
                Reason = "当前任务已完成"
            };
        }

        // 分析消息关系
        var relationship = AnalyzeMessageRelationship(currentTask.Input!, newInput);

        // Example: "取消，换个话题" contains a cancel keyword, and cancel keywords are checked first, so
        // it yields Cancel rather than CancelAndStart. Text that matches no keyword list is
        // queued.
        return relationship switch
        {
            MessageRelationship.Cancellation => new InterruptDecision
            {
                Action = InterruptAction.Cancel,
                Reason = "用户明确撤销/变更任务"
            },
            MessageRelationship.Supplement => new InterruptDecision
            {
                Action = InterruptAction.Merge,
                Reason = "补充信息，合并入当前任务"
            },
            MessageRelationship.NewTopic => new InterruptDecision
            {
                Action = InterruptAction.CancelAndStart,
                Reason = "新话题，中断当前任务并启动新任务"
            },
            _ => new InterruptDecision
            {
                Action = InterruptAction.Queue,
                Reason = "不确定关系，排队等待"
            }
        };
    }

    /// <summary>
    /// 执行中断操作
    /// </summary>
    public Task<bool> ExecuteInterruptAsync(string sessionKey, InterruptAction action)
    {
        // Returns false only when nothing is tracked for the key. Every action on a tracked entry
        // reports true, including actions with no case below.
        if (!_activeTasks.TryGetValue(sessionKey, out var task))
            return Task.FromResult(false);

        switch (action)
        {
            case InterruptAction.Cancel:
            case InterruptAction.CancelAndStart:
                // Signals the token the caller got from StartTask. The entry remains until
                // CompleteTask, and starting the replacement task for CancelAndStart is left to
                // the caller.
                task.CancellationSource.Cancel();
                task.Status = TaskStatus.Cancelled;
                _logger.LogInformation("任务已中断: {0}, 原因: {1}", sessionKey, action);
                SaveCheckpoint(task);
                break;

            case InterruptAction.Merge:
                // Only the status changes and the running work is not signalled. Because the
                // status is now Merging, DecideInterrupt treats the session as free.
                task.Status = TaskStatus.Merging;
                _logger.LogInformation("任务标记为合并: {0}", sessionKey);
                break;

            case InterruptAction.Queue:
                // 排队，不做任何操作
                break;
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// 任务完成
    /// </summary>
    public void CompleteTask(string sessionKey, bool success, CancellationTokenSource? taskSource = null)
    {
        // Only tracked tasks are logged; calling this twice or for an unknown key does nothing.
        // Given the source StartTask returned, only that task's entry is removed, so a task
        // started since for the same session stays tracked.
        if (_activeTasks.TryGetValue(sessionKey, out var task)
            && (taskSource is null || ReferenceEquals(task.CancellationSource, taskSource))
            && _activeTasks.TryRemove(KeyValuePair.Create(sessionKey, task)))
        {
            // The entry has already left the dictionary, so this status is visible only through
            // the removed object.
            task.Status = success ? TaskStatus.Completed : TaskStatus.Failed;
            task.EndTime = DateTime.UtcNow;

            // EndTime was set on the line above, so this always yields the real elapsed time. For
            // example, a task started 1.5 s earlier logs 1500.
            var duration = task.EndTime.HasValue
                ? (task.EndTime.Value - task.StartTime).TotalMilliseconds
                : 0;

            _logger.LogInformation("任务已完成: {0}, 成功: {1}, 耗时: {2}ms",
                sessionKey, success, duration);
        }
    }

    /// <summary>
    /// 获取活动任务数量
    /// </summary>
    public int GetActiveTaskCount()
    {
        // Counts only Running entries, so cancelled or merging tasks that have not yet been
        // completed are left out.
        return _activeTasks.Count(kv => kv.Value.Status == TaskStatus.Running);
    }

    /// <summary>
    /// 分析消息关系
    /// </summary>
    private MessageRelationship AnalyzeMessageRelationship(UserInput current, UserInput newInput)
    {
        // Both texts are lower-cased so English keywords match regardless of case. The current
        // task's text is not used by any of the checks below.
        var currentText = current.Content.ToLowerInvariant();
        var newText = newInput.Content.ToLowerInvariant();

        // 检查撤销意图
        var cancelKeywords = new[] { "停止", "取消", "算了", "不用了", "stop", "cancel", "nevermind" };
        if (cancelKeywords.Any(k => newText.Contains(k)))
            return MessageRelationship.Cancellation;

        // 检查补充意图
        var supplementKeywords = new[] { "还有", "另外", "补充", "顺便", "also", "and", "plus" };
        // Contains matches substrings, so "and" also matches inside a longer word such as
        // "understand".
        if (supplementKeywords.Any(k => newText.Contains(k)))
            return MessageRelationship.Supplement;

        // 检查新话题
        var newTopicKeywords = new[] { "换个话题", "问个新问题", "不说这个", "new topic", "另一个问题" };
        if (newTopicKeywords.Any(k => newText.Contains(k)))
            return MessageRelationship.NewTopic;

        return MessageRelationship.Unknown;
    }

    /// <summary>
    /// 保存中断点
    /// </summary>
    private void SaveCheckpoint(ActiveTask task)
    {
        // Only writes a debug log entry. Nothing is stored, and IntermediateState is not touched.
        _logger.LogDebug("中断点已保存（暂未持久化）: {0}", task.SessionKey);
    }

}

/// <summary>
/// 活动任务 (内部类)
/// </summary>
internal class ActiveTask
{
    /// <summary>
    /// 会话键
    /// </summary>
    public string SessionKey { get; set; } = string.Empty;

    /// <summary>
    /// 原始输入
    /// </summary>
    public UserInput? Input { get; set; }

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// 取消令牌源
    /// </summary>
    public CancellationTokenSource CancellationSource { get; set; } = null!;

    /// <summary>
    /// 任务状态
    /// </summary>
    public TaskStatus Status { get; set; }

    /// <summary>
    /// 中间状态
    /// </summary>
    public object? IntermediateState { get; set; }
}

/// <summary>
/// 中断决策
/// </summary>
public class InterruptDecision
{
    /// <summary>
    /// 中断动作
    /// </summary>
    public InterruptAction Action { get; set; }

    /// <summary>
    /// 原因
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}
