namespace Sydario.App.Configuration;

/// <summary>
/// 调试功能总开关（支持进程内变更与快照持久化）。
/// </summary>
public interface IDebugSwitchService
{
    /// <summary>
    /// Reflects changes made by SetEnabled within the running process.
    /// </summary>
    bool Enabled { get; }

    /// <summary>
    /// 为 true 时允许 <see cref="SetEnabled"/> 写入并落盘；
    /// 为 false 时仅通过环境变量控制（如只读演示/受管环境）。
    /// </summary>
    bool IsMutable { get; }

    /// <summary>用户点击设置控件或程序调用 <see cref="SetEnabled"/> 且值确实改变时触发。</summary>
    event EventHandler? Changed;

    /// <summary>
    /// Only takes effect when IsMutable is true. Changed is raised only when the value actually
    /// differs.
    /// </summary>
    void SetEnabled(bool enabled);
}
