/*
 * A WPF card for one asynchronous image job, switching between placeholder, loading, success and
 * failed panels through the JobState dependency property. Setting ImagePath loads the file into
 * ResultImage and then sets JobState to Success, or to Failed if decoding throws. Each JobState
 * change re-applies panel visibility through the property-changed callback. A context menu built
 * at construction copies the current file to a location the user picks.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Sydario.App.Workspace.Panes.Chat.Controls;

/// <summary>
/// 统一的异步图片任务卡片，可插入聊天气泡或知识库条目。
/// 支持占位（骨架）、加载中、成功（图片）、失败四种状态。
/// </summary>
public partial class ChatImageJobCard : UserControl
{
    public static readonly DependencyProperty ImagePathProperty =
        DependencyProperty.Register(nameof(ImagePath), typeof(string), typeof(ChatImageJobCard),
            new PropertyMetadata(null, OnImagePathChanged));

    /// <summary>
    /// WPF calls the changed callback only when the value actually changes. Leaving the default
    /// Placeholder in place therefore never runs ApplyState, and the first-shown panels come from
    /// the XAML.
    /// </summary>
    public static readonly DependencyProperty JobStateProperty =
        DependencyProperty.Register(nameof(JobState), typeof(ChatImageJobState), typeof(ChatImageJobCard),
            new PropertyMetadata(ChatImageJobState.Placeholder, OnJobStateChanged));

    /// <summary>图片文件的本地绝对路径。</summary>
    public string? ImagePath
    {
        get => (string?)GetValue(ImagePathProperty);
        set => SetValue(ImagePathProperty, value);
    }

    /// <summary>当前状态。设置后 UI 自动切换。</summary>
    public ChatImageJobState JobState
    {
        get => (ChatImageJobState)GetValue(JobStateProperty);
        set => SetValue(JobStateProperty, value);
    }

    public ChatImageJobCard()
    {
        InitializeComponent();
        ContextMenu = BuildContextMenu();
    }

    private static void OnImagePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ChatImageJobCard card) card.LoadImage();
    }

    private static void OnJobStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ChatImageJobCard card) card.ApplyState();
    }

    private void ApplyState()
    {
        // Placeholder and Loading share one panel; only the status text below tells them apart.
        PlaceholderPanel.Visibility = JobState is ChatImageJobState.Placeholder or ChatImageJobState.Loading
            ? Visibility.Visible : Visibility.Collapsed;
        ResultImage.Visibility = JobState == ChatImageJobState.Success ? Visibility.Visible : Visibility.Collapsed;
        FailedPanel.Visibility = JobState == ChatImageJobState.Failed ? Visibility.Visible : Visibility.Collapsed;

        // For Success and Failed the existing text is kept; the failure message is shown in
        // FailedText instead.
        StatusText.Text = JobState switch
        {
            ChatImageJobState.Placeholder => "等待生成…",
            ChatImageJobState.Loading => "正在生成图片…",
            _ => StatusText.Text
        };
    }

    private void LoadImage()
    {
        // A blank path or a missing file clears the image but leaves JobState as it was.
        if (string.IsNullOrWhiteSpace(ImagePath) || !File.Exists(ImagePath))
        {
            ResultImage.Source = null;
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
            // Freeze makes the bitmap immutable so it can be shared across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(ImagePath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            ResultImage.Source = bitmap;
            // This goes through the JobState callback, which switches the visible panel to the
            // image.
            JobState = ChatImageJobState.Success;
        }
        catch
        {
            // Any exception from URI creation or decoding ends in the failed state with a fixed
            // message.
            JobState = ChatImageJobState.Failed;
            FailedText.Text = "无法加载图片";
        }
    }

    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();
        var saveAs = new MenuItem { Header = "另存为…" };
        saveAs.Click += (_, _) => SaveImageAs();
        menu.Items.Add(saveAs);
        return menu;
    }

    public void SaveImageAs()
    {
        var path = ImagePath;
        // With no readable file the command does nothing and gives no feedback.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        var dialog = new SaveFileDialog
        {
            Filter = "PNG 图片|*.png|JPEG 图片|*.jpg;*.jpeg|所有文件|*.*",
            FileName = $"sydario-image-{System.DateTime.Now:yyyyMMdd-HHmmss}.png"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // This is a byte copy of the source file, so choosing a .jpg name does not convert a
            // PNG. An existing target is replaced.
            File.Copy(path, dialog.FileName, overwrite: true);
        }
        catch
        {
            // 复制失败不抛出
        }
    }

    public void SetFailed(string? message = null)
    {
        // A null or whitespace message falls back to the generic failure text.
        FailedText.Text = string.IsNullOrWhiteSpace(message) ? "生成失败" : message;
        JobState = ChatImageJobState.Failed;
    }
}
