/*
 * Main workspace window that hosts the chat, top bar, status bar and quick-tools panes. It
 * implements IWorkspaceHost so those panes can ask it to show toasts, update status text or open
 * tool windows. Secondary windows are kept one instance at a time in nullable fields: an open
 * instance is activated, otherwise a new one is created, and its Closed event clears the field.
 * Settings and the return to startup are handed to the App's shell when one exists, falling back
 * to windows this class creates. A single toast overlay reports actions, and each new toast
 * cancels the previous dismiss timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Microsoft.Extensions.DependencyInjection;
using Sydario.Knowledge;
using Sydario.App.Utils;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Win32;
using Sydario.App.Services;
using Sydario.App.Workspace.Host;
using Sydario.App.Workspace.Chrome;
using Sydario.App.Workspace.Panes.Chat;
using Sydario.Logging.Models;

namespace Sydario.App;

public partial class WorkspaceWindow : Window, ISettingsHost, IWorkspaceHost
{
    /// <summary>
    /// Each field holds the current open instance of its window, or null; a Closed handler resets
    /// it so the next open creates a fresh one.
    /// </summary>
    private ShellCommandExecuteWindow? _shellCommandExecuteWindow;
    private ShellCommandHistoryWindow? _shellCommandHistoryWindow;
    private ImageWorkbenchWindow? _imageGenerateWindow;
    private ImageWorkbenchWindow? _imageEditWindow;
    private KnowledgeBaseManageWindow? _knowledgeBaseManageWindow;
    private DataInsightWindow? _dataInsightWindow;

    public string? CurrentSessionId => _sessionId;

    /// <summary>与 AppShell 共用的 App 数据目录 Session（重启后保留）。</summary>
    private readonly string _sessionId = SettingsHostActions.GetOrCreatePersistentSessionId();
    private SettingsWindow? _settingsWindow;
    private CancellationTokenSource? _actionToastCts;

    public WorkspaceWindow()
    {
        InitializeComponent();
        // Every pane gets this window as its host before ChatPane.InitializeChatSession is called.
        TopBar.AttachHost(this);
        StatusBar.AttachHost(this);
        QuickToolsPane.AttachHost(this);
        ChatPane.AttachHost(this);
        ChatPane.InitializeChatSession();
        ApplyWorkspaceDebugUi();

        // Required models are re-checked on every activation, not only on first show.
        Activated += async (_, _) =>
        {
            await ChatPane.RefreshRequiredModelsUiAsync();
        };
        // Releases ChatPane's link to this window once it closes.
        Closed += (_, _) => ChatPane.DetachHost();
    }

    Window IWorkspaceHost.OwnerWindow => this;

    string? IWorkspaceHost.SessionId => _sessionId;

    void IWorkspaceHost.ShowActionToast(string message, bool isError)
    {
        ShowActionToast(message, isError);
    }

    void IWorkspaceHost.SetRequiredModelsWarning(bool visible, string message)
    {
        ModelsBanner.SetWarning(visible, message);
    }

    void IWorkspaceHost.SetFeedbackTrainingStatus(string? text)
    {
        StatusBar.SetFeedbackTrainingStatus(text);
    }

    void IWorkspaceHost.SetActiveRoutingModelStatus(string? text)
    {
        StatusBar.SetActiveRoutingModelStatus(text);
    }

    void IWorkspaceHost.OpenSettings() => OpenSettingsCore();

    void IWorkspaceHost.OpenHelp()
    {
        SettingsHostActions.ShowHelp(this);
    }

    void IWorkspaceHost.NavigateBackToStartup()
    {
        // Fire-and-forget: NavigateBackToStartupAsync catches its own exceptions and reports them
        // in a message box.
        _ = NavigateBackToStartupAsync();
    }

    void IWorkspaceHost.OpenKnowledgeBaseManage(Guid? highlightDocumentId)
    {
        OpenKnowledgeBaseManage(highlightDocumentId);
    }

    void IWorkspaceHost.OpenDataInsight() => OpenDataInsight();

    void IWorkspaceHost.OpenNotepad()
    {
        ShowActionToast("记事本功能即将推出", false);
    }

    void IWorkspaceHost.OpenShellCommandExecute() => OpenShellCommandExecuteCore();

    void IWorkspaceHost.OpenShellCommandHistory() => OpenShellCommandHistoryCore();

    void IWorkspaceHost.OpenImageGenerate() => OpenImageWorkbench(false);

    void IWorkspaceHost.OpenImageEdit() => OpenImageWorkbench(true);

    void IWorkspaceHost.OpenMemoryFragmentManage()
    {
        ShowActionToast("记忆碎片管理功能已列入后续计划", false);
    }

    void IWorkspaceHost.OpenDocumentVision() => OpenDocumentVisionCore();

    void IWorkspaceHost.OpenDebugLog() => OpenDebugLogCore();

    void IWorkspaceHost.OpenLogHistory() => OpenLogHistoryCore();

    public void OpenModelManagementWindow()
    {
        SettingsHostActions.OpenModelManagementWindow(this);
    }

    public void OpenModelTrainingWindow()
    {
        SettingsHostActions.OpenModelTrainingWindow(this);
    }

    public void RefreshIdentityDisplayLabels()
    {
        ChatPane.RefreshIdentityDisplayLabels();
    }

    public Task ReloadConversationHistoryAfterImportAsync()
    {
        return ChatPane.ReloadConversationHistoryAfterImportAsync();
    }

    public Task RefreshRequiredModelsUiAsync()
    {
        return ChatPane.RefreshRequiredModelsUiAsync();
    }

    public void RestartToStartupAfterDataReset()
    {
        SettingsHostActions.RestartToStartupAfterDataReset(this);
    }

    internal void OpenKnowledgeBaseManage(Guid? highlightDocumentId)
    {
        try
        {
            // Only a loaded instance is reused, and it can be asked to highlight a document. A
            // null or unloaded field leads to a new window that replaces the field.
            if (_knowledgeBaseManageWindow != null && _knowledgeBaseManageWindow.IsLoaded)
            {
                if (highlightDocumentId.HasValue)
                {
                    _knowledgeBaseManageWindow.HighlightDocument(highlightDocumentId.Value);
                }
                _knowledgeBaseManageWindow.Activate();
                return;
            }

            _knowledgeBaseManageWindow = new KnowledgeBaseManageWindow(this, highlightDocumentId);
            // Clearing the field on close makes the next call construct a new window instead of
            // activating a closed one.
            _knowledgeBaseManageWindow.Closed += (_, _) => _knowledgeBaseManageWindow = null;
            _knowledgeBaseManageWindow.Show();
        }
        catch (Exception ex)
        {
            ShowActionToast("打开知识库文档管理失败：" + ex.Message, true);
        }
    }

    internal void OpenDataInsight()
    {
        try
        {
            if (_dataInsightWindow != null && _dataInsightWindow.IsLoaded)
            {
                _dataInsightWindow.Activate();
                return;
            }

            _dataInsightWindow = new DataInsightWindow(this);
            _dataInsightWindow.Closed += (_, _) => _dataInsightWindow = null;
            _dataInsightWindow.Show();
        }
        catch (Exception ex)
        {
            ShowActionToast("打开数据分析失败：" + ex.Message, true);
        }
    }

    /// <summary>最终用户不展示 Debug 日志快捷入口。</summary>
    private void ApplyWorkspaceDebugUi()
    {
        DebugQuickToolsHost.Visibility = Visibility.Collapsed;
    }

    private void OpenSettingsCore()
    {
        try
        {
            // When the App has a shell, the shell owns settings, and this window's own
            // SettingsWindow path is skipped.
            if (Application.Current is App app && app.Shell is { } shell)
            {
                shell.OpenSettings();
                return;
            }

            // Unlike the other windows, any non-null instance is activated here without an
            // IsLoaded check; only Closed clears the field.
            if (_settingsWindow != null)
            {
                _settingsWindow.Activate();
                return;
            }

            _settingsWindow = new SettingsWindow(this);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开设置时出错: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task NavigateBackToStartupAsync()
    {
        try
        {
            // In the shell path this window is not hidden. The shell shows startup, then only the
            // first MainWindow found in the App's window list refreshes its model gate.
            if (Application.Current is App app && app.Shell is { } shell)
            {
                shell.ShowStartupWindow();
                foreach (var w in ((App)Application.Current).Windows)
                {
                    if (w is MainWindow mw)
                    {
                        await mw.RefreshRequiredModelsGateAsync();
                        break;
                    }
                }
                return;
            }

            // Without a shell, a new MainWindow is shown and this window is hidden rather than
            // closed, so its panes and child windows stay alive.
            var main = new MainWindow();
            main.Show();
            Hide();
        }
        catch (Exception ex)
        {
            MessageBox.Show("返回启动页时出错: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenDebugLogCore()
    {
    }

    private void OpenLogHistoryCore()
    {
    }

    private void OpenDocumentVisionCore()
    {
        ShowActionToast("文档识别仅在内测/Debug 通道可用", false);
    }

    private void OpenShellCommandExecuteCore()
    {
        try
        {
            // Recorded before the existing-window check, so reopening an already open window is
            // also logged.
            RecordUiInteraction("shell.open_execute");

            if (_shellCommandExecuteWindow != null && _shellCommandExecuteWindow.IsLoaded)
            {
                _shellCommandExecuteWindow.Activate();
                return;
            }

            _shellCommandExecuteWindow = new ShellCommandExecuteWindow(this, null, null);
            _shellCommandExecuteWindow.Closed += (_, _) => _shellCommandExecuteWindow = null;
            _shellCommandExecuteWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开指令执行失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenShellCommandHistoryCore()
    {
        try
        {
            RecordUiInteraction("shell.open_history");

            if (_shellCommandHistoryWindow != null && _shellCommandHistoryWindow.IsLoaded)
            {
                _shellCommandHistoryWindow.Activate();
                return;
            }

            _shellCommandHistoryWindow = new ShellCommandHistoryWindow(this);
            _shellCommandHistoryWindow.Closed += (_, _) => _shellCommandHistoryWindow = null;
            _shellCommandHistoryWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开指令历史失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Best effort. A missing event store records nothing, a missing identity falls back to
    /// "default_user", and any exception, including a failed App cast, is swallowed so opening a
    /// window still proceeds.
    /// </summary>
    private void RecordUiInteraction(string action, object? payload = null)
    {
        try
        {
            var app = (App)Application.Current;
            var interactionEventStore = app.Services.GetService<Sydario.IntelligentRouting.Telemetry.IInteractionEventStore>();
            var identity = app.Services.GetService<ILocalUserIdentityService>();
            interactionEventStore?.Record(new Sydario.IntelligentRouting.Telemetry.InteractionEventRecord
            {
                UserId = identity?.UserId ?? "default_user",
                SessionId = _sessionId,
                Category = "ui",
                Action = action,
                Payload = payload
            });
        }
        catch
        {
            // ignore analytics failures
        }
    }

    private void ShowActionToast(string message, bool isError = false)
    {
        // Invoke is synchronous, so a background caller waits until the toast is applied on the UI
        // thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ShowActionToast(message, isError));
            return;
        }

        // Blank messages are ignored and leave any current toast and its timer untouched.
        if (ActionToastHost == null || ActionToastText == null || string.IsNullOrWhiteSpace(message))
            return;

        ActionToastText.Text = message.Trim();
        // Mostly opaque red for errors, green otherwise.
        ActionToastHost.Background = new SolidColorBrush(
            isError
                ? Color.FromArgb(230, 183, 28, 28)
                : Color.FromArgb(230, 46, 125, 50));
        ActionToastHost.Visibility = Visibility.Visible;
        ActionToastHost.Opacity = 1;

        // Cancelling the previous timer stops it hiding this newer toast. For example, toasts at 0
        // s and 1 s leave the second visible until about 2.8 s, not 1.8 s.
        _actionToastCts?.Cancel();
        _actionToastCts?.Dispose();
        _actionToastCts = new CancellationTokenSource();
        var token = _actionToastCts.Token;

        _ = DismissActionToastAfterDelayAsync(token);
    }

    private async Task DismissActionToastAfterDelayAsync(CancellationToken token)
    {
        try
        {
            // The toast stays about 1.8 seconds unless a newer toast cancels this wait.
            await Task.Delay(1800, token);
            await Dispatcher.InvokeAsync(() =>
            {
                // Re-checked on the UI thread because a newer toast may have cancelled the token
                // while this callback was queued.
                if (token.IsCancellationRequested) return;
                if (ActionToastHost != null)
                    ActionToastHost.Visibility = Visibility.Collapsed;
            });
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Stops performance monitoring and closes the shell command and knowledge base windows.
    /// Failures are logged so base.OnClosed still runs.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try
        {
            PerfMonitorPane?.DisposeMonitoring();
            _shellCommandExecuteWindow?.Close();
            _shellCommandHistoryWindow?.Close();
            _knowledgeBaseManageWindow?.Close();
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "清理工作台壳资源失败");
        }

        base.OnClosed(e);
    }
}
