/*
 * Gives workspace panes what they need from their host window: the owning Window for dialogs, the
 * current session id, and setters for the toast, required-models warning, feedback-training and
 * routing-model status. It also provides commands that open each tool window or go back to
 * startup.
 */
using System.Windows;

namespace Sydario.App.Workspace.Host;

/// <summary>工作区面板与宿主窗口交互所需的能力。</summary>
public interface IWorkspaceHost
{
    Window OwnerWindow { get; }

    string SessionId { get; }

    void ShowActionToast(string message, bool isError = false);

    void SetRequiredModelsWarning(bool visible, string? message = null);

    void SetFeedbackTrainingStatus(string text);

    void SetActiveRoutingModelStatus(string text);

    void OpenSettings();

    void OpenHelp();

    void NavigateBackToStartup();

    void OpenKnowledgeBaseManage(Guid? highlightDocumentId = null);

    void OpenDataInsight();

    void OpenNotepad();

    void OpenShellCommandExecute();

    void OpenShellCommandHistory();

    void OpenImageGenerate();

    void OpenImageEdit();

    void OpenMemoryFragmentManage();

    void OpenDocumentVision();

    void OpenDebugLog();

    void OpenLogHistory();
}
