namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具执行状态枚举
/// </summary>
public enum ExecutionStatus
{
    /// <summary>
    /// 执行中
    /// </summary>
    Running,
    
    /// <summary>
    /// 已完成
    /// </summary>
    Completed,
    
    /// <summary>
    /// 执行失败
    /// </summary>
    Failed,
    
    /// <summary>
    /// 已取消
    /// </summary>
    Cancelled
}
