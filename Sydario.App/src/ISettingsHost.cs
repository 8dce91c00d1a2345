/*
 * Lets pages embedded in the settings window reach window-level actions: opening the model
 * management and training windows, restarting after a data reset, refreshing identity labels and
 * reloading the conversation after an import.
 */
namespace Sydario.App;

/// <summary>设置窗内嵌页与主窗口交互所需的最小能力（由 SettingsWindow 实现）。</summary>
public interface ISettingsHost
{
    void OpenModelManagementWindow();
    void OpenModelTrainingWindow();

    /// <summary>退回启动层并重启流程（与 SettingsWindow.NotifyRestart 等价）。</summary>
    void RestartToStartupAfterDataReset();

    /// <summary>身份标签（如数据根显示前缀）变更后刷新可见标签。</summary>
    void RefreshIdentityDisplayLabels();

    /// <summary>对话测试数据导入成功后从库重载当前会话消息。</summary>
    Task ReloadConversationHistoryAfterImportAsync();

    /// <summary>在设置页导入调试用对话数据时，须归入主界面当前会话（与界面一致的会话标识）。</summary>
    string CurrentSessionId { get; }
}
