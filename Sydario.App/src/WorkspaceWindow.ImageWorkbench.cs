using System.Windows;

namespace Sydario.App;

public partial class WorkspaceWindow
{
    /// <summary>
    /// Opens the image workbench (text-to-image or edit), one window per mode: an open one is
    /// brought to the front, a closed one is created again.
    /// </summary>
    private void OpenImageWorkbench(bool editMode)
    {
        try
        {
            var existing = editMode ? _imageEditWindow : _imageGenerateWindow;
            if (existing != null && existing.IsLoaded)
            {
                existing.Activate();
                return;
            }

            var window = new ImageWorkbenchWindow(editMode) { Owner = this };
            if (editMode)
            {
                _imageEditWindow = window;
                window.Closed += (_, _) => _imageEditWindow = null;
            }
            else
            {
                _imageGenerateWindow = window;
                window.Closed += (_, _) => _imageGenerateWindow = null;
            }

            window.Show();
        }
        catch (Exception ex)
        {
            ShowActionToast((editMode ? "打开图片编辑失败：" : "打开图片生成失败：") + ex.Message, true);
        }
    }
}
