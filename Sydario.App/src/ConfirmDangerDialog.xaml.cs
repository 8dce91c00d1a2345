/*
 * Shows a modal confirmation window whose title, message and button captions all come from the
 * caller, painted in one of two colour schemes. The static Show is the entry point: it opens the
 * window with ShowDialog and then reads Confirmed, which the click handlers set before the window
 * closes.
 */
using System.Windows;

namespace Sydario.App;

/// <summary>
/// 通用危险确认弹窗（替代系统 MessageBox，统一橙/红危险态）。
/// </summary>
public partial class ConfirmDangerDialog : System.Windows.Window
{
    /// <summary>
    /// Confirmed stays false unless the confirm button is clicked, so closing the window any other
    /// way counts as a refusal.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ConfirmDangerDialog(
        string title,
        string message,
        string confirmButtonText,
        string cancelButtonText,
        bool emphasizeDanger)
    {
        InitializeComponent();
        Title = title;
        TitleTextBlock.Text = title;
        MessageTextBlock.Text = message;
        ConfirmButton.Content = confirmButtonText;
        CancelButton.Content = cancelButtonText;

        // With emphasis, one colour is shared by the header, a 2-pixel border and the confirm
        // button. Without it, only the title text and the confirm button are coloured, and the
        // border is left unchanged.
        if (emphasizeDanger)
        {
            TitleTextBlock.Foreground = System.Windows.Media.Brushes.White;
            HeaderBorder.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));
            RootBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));
            RootBorder.BorderThickness = new System.Windows.Thickness(2);
            ConfirmButton.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));
            ConfirmButton.Foreground = System.Windows.Media.Brushes.White;
        }
        else
        {
            TitleTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xB7, 0x1C, 0x1C));
            ConfirmButton.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xE6, 0x51, 0x00));
            ConfirmButton.Foreground = System.Windows.Media.Brushes.White;
        }
    }

    /// <summary>
    /// 显示模态弹窗并返回是否确认。
    /// </summary>
    public static bool Show(
        Window? owner,
        string title,
        string message,
        string confirmButtonText,
        string cancelButtonText,
        bool emphasizeDanger)
    {
        var dlg = new ConfirmDangerDialog(title, message, confirmButtonText, cancelButtonText, emphasizeDanger);
        if (owner is not null)
            dlg.Owner = owner;
        // A null owner leaves the dialog without an owner window. ShowDialog blocks until one of
        // the handlers or the window frame closes it.
        dlg.ShowDialog();
        return dlg.Confirmed;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        // DialogResult can only be set on a window opened with ShowDialog, so these handlers
        // depend on the window being opened through Show.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
        Close();
    }
}
