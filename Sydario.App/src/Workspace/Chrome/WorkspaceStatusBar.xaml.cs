/*
 * Status-bar code-behind: callers push two status strings into its text blocks, and its back
 * button asks the attached host to return to startup, doing nothing until AttachHost is called.
 */
using Sydario.App.Workspace.Host;
using System.Windows;

namespace Sydario.App.Workspace.Chrome;

public partial class WorkspaceStatusBar
{
    private IWorkspaceHost? _host;

    public WorkspaceStatusBar()
    {
        InitializeComponent();
    }

    public void AttachHost(IWorkspaceHost host) => _host = host;

    public void SetFeedbackTrainingStatus(string text) => FeedbackTrainingStatusTextBlock.Text = text;

    public void SetActiveRoutingModelStatus(string text) => ActiveRoutingModelTextBlock.Text = text;

    private void BackToStartup_Click(object sender, RoutedEventArgs e) => _host?.NavigateBackToStartup();
}
