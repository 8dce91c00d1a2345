namespace Sydario.IntelligentRouting.Concurrency;

/// <summary>
/// 会话内进行中路由任务的状态（与 System.Threading.Tasks.TaskStatus 无关）
/// </summary>
public enum TaskStatus
{
    Running,
    Merging,
    Cancelled,
    Completed,
    Failed
}
