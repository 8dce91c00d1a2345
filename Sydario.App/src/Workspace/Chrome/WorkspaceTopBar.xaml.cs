/*
 * Top-bar code-behind that forwards settings, help and data-insight button clicks to the workspace
 * host given through AttachHost; clicks before a host is attached are ignored.
 */
using System.Windows;
using System.Windows.Controls;

using Sydario.App.Workspace.Host;

namespace Sydario.App.Workspace.Chrome;

public partial class WorkspaceTopBar
{
    private IWorkspaceHost? _host;

    public WorkspaceTopBar()
    {
        InitializeComponent();
    }

    public void AttachHost(IWorkspaceHost host) => _host = host;

    private void Settings_Click(object sender, RoutedEventArgs e) => _host?.OpenSettings();

    private void Help_Click(object sender, RoutedEventArgs e) => _host?.OpenHelp();

    private void DataInsight_Click(object sender, RoutedEventArgs e) => _host?.OpenDataInsight();
}
