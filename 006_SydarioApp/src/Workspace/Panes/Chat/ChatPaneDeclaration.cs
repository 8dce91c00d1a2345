using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Services;
using Sydario.App.Workspace.Host;

namespace Sydario.App.Workspace.Panes.Chat;

/// <summary>
/// The chat pane as WorkspaceWindow joins it, until issue 18 brings in the full pane
/// (WorkspaceChatPane*.cs and its .xaml): only the members WorkspaceWindow calls. This file
/// goes out of the build when those come in.
/// </summary>
public partial class WorkspaceChatPane : UserControl
{
    private IWorkspaceHost? _host;

    public void AttachHost(IWorkspaceHost host) => _host = host;

    public void DetachHost() => _host = null;

    /// <summary>The chat session itself lives in the full pane (issue 18).</summary>
    public void InitializeChatSession()
    {
    }

    /// <summary>Shows or hides the host's required-models warning from the gate's evaluation.</summary>
    public async Task RefreshRequiredModelsUiAsync()
    {
        var gate = (Application.Current as App)?.Services?.GetService<IRequiredModelsGate>();
        if (_host is null || gate is null) return;
        try
        {
            var status = await gate.EvaluateAsync().ConfigureAwait(true);
            _host?.SetRequiredModelsWarning(!status.IsReady, status.IsReady ? null : status.SummaryMessage);
        }
        catch (Exception ex)
        {
            _host?.SetRequiredModelsWarning(true, "必需模型检查失败：" + ex.Message);
        }
    }

    /// <summary>No identity labels are shown before the full pane.</summary>
    public void RefreshIdentityDisplayLabels()
    {
    }

    /// <summary>No conversation history is shown before the full pane.</summary>
    public Task ReloadConversationHistoryAfterImportAsync() => Task.CompletedTask;
}
