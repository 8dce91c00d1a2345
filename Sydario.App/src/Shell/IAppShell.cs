namespace Sydario.App.Shell;

/// <summary>
/// Sydario App shell：承接 App.xaml.cs 中托盘/主窗口分发逻辑。
/// 多窗口：工作区走 <see cref="ShowWorkspaceWindow"/>，应用设置走 <see cref="OpenSettings"/>（不与工作区并行开两套窗口）。
/// </summary>
public interface IAppShell
{
    /// <summary>
    /// Stays false until NotifyServicesReady(true) is called after startup.
    /// </summary>
    bool IsServicesReady { get; }
    /// <summary>
    /// Set once exit begins, so window handlers can avoid reopening windows during shutdown.
    /// </summary>
    bool IsExiting { get; }

    /// <summary>
    /// Call once at startup, before the tray or any window is shown.
    /// </summary>
    void Initialize();
    void NotifyServicesReady(bool ready);

    /// <summary>托盘单击默认打开「工作区」（亦会聚焦已打开的工作区窗口）。</summary>
    void ShowOrActivatePrimaryWindow();

    /// <summary>
    /// Shows the startup self-check window that is reached again after a data reset.
    /// </summary>
    void ShowStartupWindow();

    /// <summary>打开或聚焦工作区顶层窗口（内为 <see cref="WindowMainMain"/>）。</summary>
    void ShowWorkspaceWindow();

    /// <summary>独立打开应用程序设置窗口（托盘「设置」与工作区右上角入口共用）。</summary>
    void OpenSettings();

    /// <summary>
    /// The full exit path, including persistence and container cleanup. DisposeTray is only a
    /// fallback if this fails.
    /// </summary>
    void ExitApplication();

    /// <summary>用户点「重启」前调用：关闭隐藏窗、释放托盘与排队锁并清零然后杀容器，
    /// 使新实例首启能自己拿到启动排队锁（退出码由 App.xaml.cs 的 <c>*RestartExitCode</c> 定义，重启判定优先于保活）。</summary>
    void PrepareForProcessRestart();

    /// <summary>托盘退出失败兜底：仅关托盘图标（无持久化、无容器清理），不触碰任何 MainWindow 业务守卫状态。</summary>
    void DisposeTray();
}
