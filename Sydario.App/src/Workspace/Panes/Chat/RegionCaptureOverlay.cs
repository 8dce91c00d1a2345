/*
 * Shows a maximized, borderless, topmost tinted window on which the user drags a rectangle with
 * the left mouse button, then copies that screen region to a PNG in a temp subfolder. Mouse down
 * records the anchor and starts the drag, mouse move redraws the normalized selection rectangle,
 * and mouse up converts the selection to physical pixels, captures it and closes the window. The
 * outcome is reported through DialogResult, and SavedPngPath is set only when the save succeeds.
 * Esc, a drag that is too small, or any capture failure closes the window with false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Sydario.App.Workspace.Panes.Chat;

/// <summary>
/// 全屏盖板区域框选（像素，逻辑归一化为整数矩形）；Esc 或取消则无结果。
/// </summary>
public sealed class RegionCaptureOverlay : Window
{
    private readonly Canvas _canvas;
    private readonly Rectangle _selection;
    /// <summary>
    /// Anchor of the current drag in canvas coordinates. It is null until the first left button
    /// press, and the move and up handlers do nothing without it.
    /// </summary>
    private Point? _start;
    private bool _dragging;

    /// <summary>产生的 PNG 临时文件路径（成功时）。</summary>
    public string? SavedPngPath { get; private set; }

    /// <summary>初始化全屏蒙层窗口与框选画布。</summary>
    public RegionCaptureOverlay()
    {
        Title = "框选截图";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        WindowState = WindowState.Maximized;
        ResizeMode = ResizeMode.NoResize;

        var full = new Canvas
        {
            Background = Brushes.Transparent
        };
        _canvas = full;

        _selection = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0, 122, 204)),
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(51, 0, 122, 204)),
            Visibility = Visibility.Collapsed
        };
        _canvas.Children.Add(_selection);

        var help = new TextBlock
        {
            Text = "拖拽选择区域 · Esc 取消 · 松开鼠标完成",
            Foreground = Brushes.White,
            FontSize = 14,
            Margin = new Thickness(24, 24, 0, 0),
            IsHitTestVisible = false
        };
        _canvas.Children.Add(help);

        Content = _canvas;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        };
        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(_canvas);
        _dragging = true;
        _selection.Visibility = Visibility.Visible;
        Canvas.SetLeft(_selection, _start.Value.X);
        Canvas.SetTop(_selection, _start.Value.Y);
        _selection.Width = 0;
        _selection.Height = 0;
        // Capturing the mouse keeps move and up events routed to this window for the whole drag;
        // the up handler releases it.
        CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || _start == null) return;
        var p = e.GetPosition(_canvas);
        // Taking the minimum corner and the absolute extents lets the drag go in any direction:
        // from anchor (100,80) to pointer (40,120) this gives left 40, top 80, width 60, height
        // 40.
        var x = Math.Min(p.X, _start.Value.X);
        var y = Math.Min(p.Y, _start.Value.Y);
        var w = Math.Abs(p.X - _start.Value.X);
        var h = Math.Abs(p.Y - _start.Value.Y);
        Canvas.SetLeft(_selection, x);
        Canvas.SetTop(_selection, y);
        _selection.Width = w;
        _selection.Height = h;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging || _start == null) return;
        _dragging = false;
        ReleaseMouseCapture();

        var p = e.GetPosition(_canvas);
        var sx = (int)Math.Min(p.X, _start.Value.X);
        var sy = (int)Math.Min(p.Y, _start.Value.Y);
        var ex = (int)Math.Abs(p.X - _start.Value.X);
        var ey = (int)Math.Abs(p.Y - _start.Value.Y);
        // The values are truncated to integers, and a selection under 4 units in either width or
        // height is treated as a click, so it cancels instead of capturing.
        if (ex < 4 || ey < 4)
        {
            DialogResult = false;
            Close();
            return;
        }

        // 左上角转为屏幕物理坐标，宽高按当前 DPI 缩放为物理像素。
        var screenPoint = PointToScreen(new Point(sx, sy));
        // PointToScreen already yields device pixels for the top-left corner, but the width and
        // height are still in device-independent units and are scaled by the DPI factor: at 150%
        // scaling a 200×100 selection becomes 300×150 pixels.
        var dpi = VisualTreeHelper.GetDpi(this);
        var pixX = (int)Math.Round(screenPoint.X);
        var pixY = (int)Math.Round(screenPoint.Y);
        var pw = (int)Math.Round(ex * dpi.DpiScaleX);
        var ph = (int)Math.Round(ey * dpi.DpiScaleY);

        // The overlay is collapsed before copying because CopyFromScreen reads whatever is
        // currently drawn, including this topmost window.
        Visibility = Visibility.Collapsed;
        UpdateLayout();

        try
        {
            using var bmp = new System.Drawing.Bitmap(Math.Max(1, pw), Math.Max(1, ph));
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(pixX, pixY, 0, 0, new System.Drawing.Size(pw, ph));
            }
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SydarioScreenshots");
            Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, $"shot_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            SavedPngPath = path;
            DialogResult = true;
        }
        catch
        {
            DialogResult = false;
        }

        Close();
    }
}
