/*
 * Lets the user pick one or more ready knowledge-base documents to cite. Loading the window,
 * clicking Search or pressing Enter in the keyword box all run ReloadAsync, which rebuilds the
 * list from the service. Confirm copies each selected row's id and filename into SelectedDocuments
 * and closes with a true result. Cancel closes with false and leaves SelectedDocuments empty.
 */
namespace Sydario.App;

using System.Windows;
using Sydario.Knowledge;
using Sydario.Knowledge.Models;
using Microsoft.Extensions.Logging;
using WslContainerd.Net.Abstractions;

/// <summary>知识库引用：从就绪文档中选择要引用的文档（可多选）。</summary>
public partial class KnowledgeCiteDialog : Window
{
    private readonly IKnowledgeBaseService _kb;
    private readonly string _userId;

    public IReadOnlyList<(Guid Id, string OriginalFilename)> SelectedDocuments { get; private set; } = Array.Empty<(Guid, string)>();

    public KnowledgeCiteDialog(IKnowledgeBaseService kb, string userId)
    {
        InitializeComponent();
        _kb = kb ?? throw new ArgumentNullException(nameof(kb));
        // A blank or whitespace user id falls back to "local".
        _userId = string.IsNullOrWhiteSpace(userId) ? "local" : userId;
        // The first load runs when the window is shown; ReloadAsync catches its own exceptions, so
        // this async handler does not throw.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void KeywordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Marking Enter handled stops the key press from being processed further once the
            // search starts.
            e.Handled = true;
            await ReloadAsync();
        }
    }

    private async Task ReloadAsync()
    {
        try
        {
            StatusText.Text = "加载中…";
            // Clearing the list first means a failed load leaves it empty rather than showing
            // stale rows.
            DocumentList.ItemsSource = null;
            await _kb.EnsureReadyAsync(CancellationToken.None);
            // A blank keyword becomes null, and a non-blank one is trimmed before it is sent.
            var q = new KnowledgeListQuery
            {
                UserId = _userId,
                FilenameKeyword = string.IsNullOrWhiteSpace(KeywordBox.Text) ? null : KeywordBox.Text.Trim(),
                Page = 1,
                PageSize = 100
            };
            var page = await _kb.QueryAsync(q, CancellationToken.None);
            // The ready filter runs after paging, so only ready documents within the first 100
            // returned items appear. MetaLine joins extension, chunk count and local creation date
            // (yyyy-MM-dd) with middots.
            var rows = page.Items
                .Where(i => string.Equals(i.Status, "ready", StringComparison.OrdinalIgnoreCase))
                .Select(i => new CiteRow
                {
                    Id = i.Id,
                    OriginalFilename = i.OriginalFilename,
                    MetaLine = $"{i.Extension} · {i.ChunkCount} 块 · {i.CreatedAt.ToLocalTime():yyyy-MM-dd}"
                })
                .ToList();
            DocumentList.ItemsSource = rows;
            StatusText.Text = rows.Count == 0 ? "没有可引用的就绪文档。请先在「知识库文档管理」导入。" : $"共 {rows.Count} 个就绪文档（可多选）";
        }
        catch (Exception ex)
        {
            // Any failure shows its message here, and the list stays cleared.
            StatusText.Text = "加载失败：" + ex.Message;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var picked = DocumentList.SelectedItems.Cast<CiteRow>().ToList();
        // With nothing selected, the dialog stays open and SelectedDocuments is unchanged.
        if (picked.Count == 0)
        {
            MessageBox.Show(this, "请至少选择一个文档。", "引用知识库", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedDocuments = picked.Select(r => (r.Id, r.OriginalFilename)).ToList();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Row type bound to the list; Confirm casts the selected items back to it.
    /// </summary>
    private sealed class CiteRow
    {
        public Guid Id { get; init; }
        public string OriginalFilename { get; init; } = "";
        public string MetaLine { get; init; } = "";
    }
}
