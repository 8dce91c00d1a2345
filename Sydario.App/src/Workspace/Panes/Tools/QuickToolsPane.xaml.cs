/*
 * Holds shortcut buttons whose click handlers each forward to one open method on the workspace
 * host supplied through AttachHost.
 */
using System.Windows;
using System.Windows.Controls;
using Sydario.App.Workspace.Host;

namespace Sydario.App.Workspace.Panes.Tools;

/// <summary>快捷工具面板：入口按钮。</summary>
public partial class QuickToolsPane : UserControl
{
    /// <summary>
    /// Null until AttachHost runs, so the null-conditional calls make every button a no-op before
    /// then. A later call replaces the host.
    /// </summary>
    private IWorkspaceHost? _host;

    public QuickToolsPane()
    {
        InitializeComponent();
    }

    /// <summary>由 WorkspacePaneRegistry 在创建时注入宿主。</summary>
    public void AttachHost(IWorkspaceHost host)
    {
        _host = host;
    }

    private void OpenKnowledgeBaseManage_Click(object sender, RoutedEventArgs e) => _host?.OpenKnowledgeBaseManage();

    private void OpenImageGenerate_Click(object sender, RoutedEventArgs e) => _host?.OpenImageGenerate();

    private void OpenImageEdit_Click(object sender, RoutedEventArgs e) => _host?.OpenImageEdit();

    private void OpenShellCommandExecute_Click(object sender, RoutedEventArgs e) => _host?.OpenShellCommandExecute();

    private void OpenShellCommandHistory_Click(object sender, RoutedEventArgs e) => _host?.OpenShellCommandHistory();
}
