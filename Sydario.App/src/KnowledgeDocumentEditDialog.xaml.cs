/*
 * Edits a knowledge document's display filename, tags and aliases. The constructor fills the boxes
 * with the current values and records the normalized extension the name must keep. Static Show
 * runs the dialog modally and returns an EditResult only when Save accepted the input; otherwise
 * it returns null. Save checks the name, enforces or appends the extension, then splits the tag
 * and alias text into arrays.
 */
namespace Sydario.App;

using System.IO;
using System.Windows;

/// <summary>编辑知识库条目展示名 / 标签 / 别名（不改动本地原文副本）。</summary>
public partial class KnowledgeDocumentEditDialog : Window
{
    private readonly string _requiredExtension;

    public string? NewOriginalFilename { get; private set; }

    public string[] Tags { get; private set; } = Array.Empty<string>();

    public string[] Aliases { get; private set; } = Array.Empty<string>();

    public KnowledgeDocumentEditDialog(string currentOriginalFilename, string extension,
        string? tagsCsv = null, string? aliasesCsv = null)
    {
        InitializeComponent();
        // An empty result means no extension is enforced; otherwise the value is a lowercase
        // extension with a leading dot, so "PDF" becomes ".pdf".
        _requiredExtension = NormalizeExt(extension);
        var cur = currentOriginalFilename ?? "";
        FilenameBox.Text = cur;
        TagsBox.Text = tagsCsv ?? "";
        AliasesBox.Text = aliasesCsv ?? "";
        FilenameHintText.Text = string.IsNullOrEmpty(_requiredExtension)
            ? "请输入有效文件名（不含路径）。"
            : $"扩展名需保持为 {_requiredExtension}（与已解析内容类型一致）。仅修改展示名，不改动本地原文副本。";

        // The second tab, if present and a TabItem, is explicitly enabled.
        if (EditTabs.Items.Count > 1 && EditTabs.Items[1] is System.Windows.Controls.TabItem tab)
            tab.IsEnabled = true;

        Loaded += (_, _) =>
        {
            FilenameBox.Focus();
            // Selecting only the stem lets typing replace the name while keeping the extension;
            // for "report.pdf", the first 6 characters are selected.
            var stem = Path.GetFileNameWithoutExtension(FilenameBox.Text)?.Length ?? 0;
            if (stem > 0)
                FilenameBox.Select(0, stem);
            else
                FilenameBox.SelectAll();
        };
    }

    /// <summary>显示对话框；返回 null 表示取消。</summary>
    public static EditResult? Show(Window? owner, string currentOriginalFilename, string extension,
        string? tagsCsv = null, string? aliasesCsv = null)
    {
        var dlg = new KnowledgeDocumentEditDialog(currentOriginalFilename, extension, tagsCsv, aliasesCsv)
        {
            Owner = owner
        };
        if (dlg.ShowDialog() != true)
            return null;
        // NewOriginalFilename is non-null here because Save sets it before setting DialogResult to
        // true.
        return new EditResult(dlg.NewOriginalFilename!, dlg.Tags, dlg.Aliases);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = (FilenameBox.Text ?? "").Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "文件名不能为空。", "无效输入", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Rejects invalid filename characters, explicit slashes and the "." and ".." names, so the
        // result is a bare filename.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains('/') || name.Contains('\\') || name == "." || name == "..")
        {
            MessageBox.Show(this, "文件名包含非法字符或路径分隔符。", "无效输入", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The 200-character limit is checked before any extension is appended, so the final name
        // can exceed it by the extension's length.
        if (name.Length > 200)
        {
            MessageBox.Show(this, "文件名过长（最多 200 个字符）。", "无效输入", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!string.IsNullOrEmpty(_requiredExtension))
        {
            var userExt = Path.GetExtension(name);
            // A name with no extension gets the required one appended, so "notes" with ".md"
            // becomes "notes.md". A different extension is rejected, but the comparison ignores
            // case, so "Notes.MD" is accepted and keeps its casing.
            if (string.IsNullOrEmpty(userExt))
                name += _requiredExtension;
            else if (!string.Equals(NormalizeExt(userExt), _requiredExtension, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    $"扩展名必须为 {_requiredExtension}，与文档实际类型一致。",
                    "无效输入", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        NewOriginalFilename = name;
        Tags = SplitCsv(TagsBox.Text);
        Aliases = SplitCsv(AliasesBox.Text);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        NewOriginalFilename = null;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Splits on ASCII and full-width commas and semicolons and on newlines, trims each entry and
    /// drops empty ones. Duplicates are removed ignoring case, keeping the first occurrence, and
    /// the result is capped at 32 entries. For example, "a, A；b" gives ["a", "b"].
    /// </summary>
    private static string[] SplitCsv(string? text) =>
        (text ?? "")
        .Split(new[] { ',', ';', '，', '；', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(s => s.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(32)
        .ToArray();

    private static string NormalizeExt(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return "";
        return extension.StartsWith('.') ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant();
    }

    /// <summary>
    /// Values handed back by Show after a successful Save.
    /// </summary>
    public sealed record EditResult(string NewOriginalFilename, string[] Tags, string[] Aliases);
}
