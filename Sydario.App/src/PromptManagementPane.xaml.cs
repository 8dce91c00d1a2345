using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.Prompt.Pack;

namespace Sydario.App;

/// <summary>Settings pane listing the prompt pack's templates; the selected one is shown read-only.</summary>
public partial class PromptManagementPane : UserControl
{
    public PromptManagementPane()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadAssets();
    }

    private IPromptPackService? PromptPack =>
        (Application.Current as App)?.Services?.GetService<IPromptPackService>();

    /// <summary>Reloads the template list (settings calls it each time the pane is shown).</summary>
    public void RefreshPane() => LoadAssets();

    private void LoadAssets()
    {
        try
        {
            AssetList.ItemsSource = PromptPack?.GetAssets();
        }
        catch (Exception ex)
        {
            TemplateText.Text = "加载提示词失败：" + ex.Message;
        }
    }

    private void AssetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AssetList.SelectedItem is not PromptAssetDescriptor asset || PromptPack is not { } pack) return;
        try
        {
            TemplateText.Text = pack.GetRawTemplate(asset.RelativePath);
        }
        catch (Exception ex)
        {
            TemplateText.Text = "读取失败：" + ex.Message;
        }
    }
}
