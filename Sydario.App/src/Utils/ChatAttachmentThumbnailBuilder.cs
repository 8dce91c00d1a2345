/*
 * Builds small preview images for chat attachments and returns null whenever no preview can be
 * made. TryBuildAsync chooses by extension. Raster images are decoded on a worker thread. PDFs go
 * through the optional page rasterizer for page 1 at 72 DPI. For .docx files, body text is pulled
 * from the archive and drawn onto a square tile. Each result is frozen so it can cross threads.
 * Exceptions in the build path are swallowed so a failed thumbnail does not stop the message from
 * being sent.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sydario.DocumentVision.Abstractions;

namespace Sydario.App.Utils;

/// <summary>会话附件缩略图（内部附件元数据，不暴露为工具 API）。</summary>
internal static class ChatAttachmentThumbnailBuilder
{
    /// <summary>
    /// Stored lower-case with a leading dot; IsImageExtension normalizes its input to this form.
    /// </summary>
    private static readonly string[] ImageExts =
        [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff"];

    /// <summary>
    /// Accepts extensions with or without the dot, so "PNG" becomes ".png" and matches.
    /// </summary>
    public static bool IsImageExtension(string ext) =>
        !string.IsNullOrWhiteSpace(ext) &&
        ImageExts.Contains(ext.StartsWith('.') ? ext.ToLowerInvariant() : "." + ext.ToLowerInvariant(),
            StringComparer.OrdinalIgnoreCase);

    public static async Task<ImageSource?> TryBuildAsync(
        string filePath,
        int edgePx,
        IPageRasterizer? pdfRasterizer,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            // The token only stops the task from starting; a decode already under way runs to the
            // end.
            if (IsImageExtension(ext))
                return await Task.Run(() => LoadImageThumbnail(filePath, edgePx), cancellationToken)
                    .ConfigureAwait(false);

            // Without a rasterizer a PDF gets no thumbnail; the returned bytes are decoded like an
            // image file.
            if (ext == ".pdf" && pdfRasterizer != null)
                return BytesToBitmap(await pdfRasterizer.RasterizePdfPageAsync(filePath, 1, 72, cancellationToken)
                    .ConfigureAwait(false), edgePx);

            if (ext == ".docx")
            {
                var preview = await Task.Run(() => TryExtractDocxPreviewText(filePath), cancellationToken)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(preview))
                {
                    // The text tile creates a DrawingVisual and a RenderTargetBitmap, so it is
                    // posted to the application dispatcher instead of running on the worker thread
                    // left by ConfigureAwait(false).
                    return await Application.Current.Dispatcher.InvokeAsync(() =>
                        RenderTextPreview(preview, edgePx));
                }
            }
        }
        catch
        {
            // 缩略图失败不影响发送
        }

        // Unsupported extensions, a missing rasterizer, empty .docx text and every caught
        // exception all end here.
        return null;
    }

    private static BitmapSource? LoadImageThumbnail(string path, int edgePx)
    {
        using var fs = File.OpenRead(path);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the file stream can be disposed when
        // the method returns.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Decodes at twice the requested edge, clamped to 64..512: edgePx 48 gives 96 and 400
        // gives 512. Only the width is set, so the aspect ratio is kept.
        bmp.DecodePixelWidth = Math.Clamp(edgePx * 2, 64, 512);
        bmp.StreamSource = fs;
        bmp.EndInit();
        // Freezing lets a bitmap built on a worker thread be used on the UI thread.
        bmp.Freeze();
        return bmp;
    }

    private static BitmapSource? BytesToBitmap(byte[] png, int edgePx)
    {
        // Empty rasterizer output gives null instead of a decode exception; sizing matches
        // LoadImageThumbnail.
        if (png == null || png.Length == 0)
            return null;

        using var ms = new MemoryStream(png);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.DecodePixelWidth = Math.Clamp(edgePx * 2, 64, 512);
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// 提取 Word 文档（.docx）的文本预览，用于生成缩略图占位
    /// </summary>
    private static string? TryExtractDocxPreviewText(string path)
    {
        // Opening a file that is not a zip archive throws, and TryBuildAsync catches it.
        using var archive = System.IO.Compression.ZipFile.OpenRead(path);
        var entry = archive.GetEntry("word/document.xml");
        if (entry == null)
            return null;

        using var stream = entry.Open();
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        var xml = reader.ReadToEnd();
        // Captures the text inside each w:t run. The optional group allows attributes such as
        // xml:space, Singleline lets a run span lines, and the lazy match stops at the first
        // closing tag.
        var matches = System.Text.RegularExpressions.Regex.Matches(
            xml,
            "<w:t(?:\\s[^>]*)?>(.*?)</w:t>",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        if (matches.Count == 0)
            return null;

        var sb = new System.Text.StringBuilder();
        foreach (System.Text.RegularExpressions.Match m in matches)
        {
            // Decodes XML entities such as &amp; before the text is appended.
            var part = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value);
            if (!string.IsNullOrWhiteSpace(part))
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(part.Trim());
                // Stops once about 280 characters are collected; the last run can push the total
                // past that.
                if (sb.Length >= 280)
                    break;
            }
        }

        var result = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    private static ImageSource? RenderTextPreview(string text, int edgePx)
    {
        // The tile is the requested edge clamped to 64..160 device-independent units.
        var size = Math.Clamp(edgePx, 64, 160);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFA, 0xFA, 0xFA)),
                new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDD, 0xDD, 0xDD)), 1),
                new Rect(0, 0, size, size));

            // Stays at 1.0 when there is no main window or the DPI lookup throws.
            var dpi = 1.0;
            try
            {
                var src = Application.Current?.MainWindow;
                if (src != null)
                    dpi = VisualTreeHelper.GetDpi(src).PixelsPerDip;
            }
            catch { }

            // Text over 220 characters is cut and gets an ellipsis. The size - 10 bounds leave a
            // 5-unit margin on each side, and text beyond the height bound is trimmed.
            var formatted = new FormattedText(
                text.Length > 220 ? text[..220] + "…" : text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                9,
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x44, 0x44, 0x44)),
                dpi)
            {
                MaxTextWidth = size - 10,
                MaxTextHeight = size - 10
            };
            dc.DrawText(formatted, new System.Windows.Point(5, 5));
        }

        // Renders at 96 DPI, so one pixel equals one device-independent unit.
        var rtb = new RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }
}
