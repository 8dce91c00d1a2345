/*
 * Two enums name how a new message relates to an in-progress task, and what happens to that task.
 */
namespace Sydario.IntelligentRouting.Concurrency;

/// <summary>
/// 新消息到达时对进行中任务的处理方式
/// </summary>
public enum InterruptAction
{
    Start,
    Cancel,
    CancelAndStart,
    Merge,
    Queue
}

/// <summary>
/// 新消息与进行中消息的关系
/// </summary>
public enum MessageRelationship
{
    Unknown,
    Cancellation,
    Supplement,
    NewTopic
}
