/*
 * Lists, filters, pages, imports, edits and deletes knowledge base documents for one local user,
 * using services taken from the application's service provider, any of which may be absent.
 * ReloadAsync is the central path: it builds a query from the filter controls and the shared
 * paging fields, binds the returned rows to the grid, reselects a highlighted document, and
 * afterwards offers to handle tampered documents. Almost every action handler calls ReloadAsync
 * when it finishes. The _loading flag keeps loads from overlapping. The _tamperedPrompted set
 * makes each tampered document prompt at most once per window instance.
 */
#pragma warning disable VSTHRD100 // Async void methods are intentional for WPF event handlers (exceptions are caught internally).

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sydario.App.Services;
using Sydario.Knowledge;
using Sydario.Knowledge.Models;
using Sydario.Knowledge.Embedding;
using Sydario.Knowledge.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;

namespace Sydario.App;

public partial class KnowledgeBaseManageWindow : Window
{
    /// <summary>
    /// Falls back to "local" when no identity service is registered; every query and mutation below
    /// is scoped to this id.
    /// </summary>
    private readonly string _userId;
    private readonly IKnowledgeBaseService? _kb;
    private readonly KnowledgeTermEnrichmentQueue? _termQueue;
    private readonly IKnowledgeReranker? _reranker;
    private readonly IKnowledgeLocalLlm? _localLlm;
    private readonly IKnowledgeConflictAdvisor? _conflictAdvisor;
    /// <summary>
    /// Set for the duration of a ReloadAsync; a second reload started meanwhile returns at once
    /// instead of queueing, and page-size changes are ignored while it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Stops a second import batch from starting while one is still running.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// Never cleared once set, so every later reload reselects this document whenever it appears on
    /// the current page.
    /// </summary>
    private Guid? _highlightDocumentId;

    /// <summary>
    /// Paging state shared by all paging handlers; after each query it is overwritten with the
    /// values the service actually returned.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 10;
    private int _totalPages = 1;

    /// <summary>
    /// Keyed by the checkbox's extension tag, which can hold several extensions separated by
    /// semicolons, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _typeChecks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of tampered documents already offered to the user; HashSet.Add returning false is what
    /// suppresses a repeat prompt.
    /// </summary>
    private readonly HashSet<Guid> _tamperedPrompted = [];

    public KnowledgeBaseManageWindow(Window? owner = null, Guid? highlightDocumentId = null)
    {
        InitializeComponent();
        Owner = owner;
        _highlightDocumentId = highlightDocumentId;

        // When the current application is not App, the provider is null, every service stays null,
        // and the handlers below return early or show a "not registered" message.
        var sp = (Application.Current as App)?.Services;
        _kb = sp?.GetService<IKnowledgeBaseService>();
        _termQueue = sp?.GetService<KnowledgeTermEnrichmentQueue>();
        _reranker = sp?.GetService<IKnowledgeReranker>();
        _localLlm = sp?.GetService<IKnowledgeLocalLlm>();
        _conflictAdvisor = sp?.GetService<IKnowledgeConflictAdvisor>();
        _userId = sp?.GetService<ILocalUserIdentityService>()?.UserId ?? "local";

        BuildTypeFilters();
        // Runs status, legacy-user migration, then the first load; a migration failure is reported
        // but the list still loads.
        Loaded += async (_, _) =>
        {
            await RefreshEnhanceStatusAsync();
            if (_kb is not null)
            {
                try
                {
                    await _kb.MigrateLegacyLocalUserAsync(_userId).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    WpfMessageBox.Show(this, ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            await ReloadAsync();
        };
    }

    /// <summary>
    /// Builds a one-line summary of which LLM-backed features are active. Any exception, including
    /// one from the availability check, falls back to an "unknown" status text.
    /// </summary>
    private async Task RefreshEnhanceStatusAsync()
    {
        try
        {
            bool llmOk = _localLlm is not null && await _localLlm.IsAvailableAsync();
            // Availability only changes the label when the advisor is the LLM implementation; e.g.
            // an LLM advisor with the model unavailable shows the heuristic-fallback label.
            var advisor = _conflictAdvisor is LlmKnowledgeConflictAdvisor ? (llmOk ? "LLM(可降级)" : "启发式降级") : "启发式";
            var terms = _termQueue is null ? "关" : (llmOk ? "LLM 异步" : "规则(等模型)");
            // Without a reranker the mode is shown as "lexical".
            var rerank = _reranker?.Mode ?? "lexical";
            EnhanceStatusText.Text = $"LLM 增强：冲突建议={advisor}；抽词={terms}；精排={rerank}";
        }
        catch
        {
            EnhanceStatusText.Text = "LLM 增强：状态未知（将按配置降级）";
        }
    }

    /// <summary>
    /// Lets other code point this window at a document. The page is not changed, so the row is only
    /// selected if it lies on the current page under the current filters.
    /// </summary>
    public void HighlightDocument(Guid documentId)
    {
        _highlightDocumentId = documentId;
        // Fire-and-forget; if a load is already running this reload is skipped, and the highlight
        // takes effect on the next one.
        _ = ReloadAsync();
    }

    /// <summary>
    /// Creates one checkbox per file type. The Tag carries the extension list that ReloadAsync
    /// splits on semicolons to build the filter.
    /// </summary>
    private void BuildTypeFilters()
    {
        TypeFilterPanel.Children.Clear();
        _typeChecks.Clear();

        IEnumerable<(string Ext, string Label)> types =
        [
            (".txt", "TXT"), (".md", "Markdown"), (".json", "JSON"), (".docx", "Word"),
            (".pdf", "PDF"), (".xlsx;.xlsm", "Excel"), (".csv", "CSV"), (".log", "LOG"),
            (".xml", "XML"), (".html;.htm", "HTML")
        ];

        foreach (var (ext, label) in types)
        {
            var chk = new CheckBox
            {
                Content = label,
                Tag = ext,
                Margin = new Thickness(0, 0, 12, 6),
                VerticalAlignment = VerticalAlignment.Center
            };
            _typeChecks[ext] = chk;
            TypeFilterPanel.Children.Add(chk);
        }
    }

    /// <summary>
    /// Goes back to page 1 because new filters can leave fewer pages than the current page number.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        _page = 1;
        await ReloadAsync();
    }

    private async void ResetFilters_Click(object sender, RoutedEventArgs e)
    {
        FilenameKeywordBox.Text = "";
        TagFilterBox.Text = "";
        foreach (var c in _typeChecks.Values)
            c.IsChecked = false;
        _page = 1;
        await ReloadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>
    /// Ignores selection changes raised before the window has loaded or during a load. Only items
    /// whose Tag parses as an integer change the page size.
    /// </summary>
    private async void PageSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _loading)
            return;
        if (PageSizeCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag && int.TryParse(tag, out var size))
        {
            _pageSize = size;
            _page = 1;
            await ReloadAsync();
        }
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // Stays within 1.._totalPages; out-of-range clicks do nothing and do not trigger a reload.
        if (_page <= 1)
            return;
        _page--;
        await ReloadAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_page >= _totalPages)
            return;
        _page++;
        await ReloadAsync();
    }

    private async void JumpPage_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(JumpPageBox.Text?.Trim(), out var page) || page < 1)
        {
            WpfMessageBox.Show(this, "请输入有效页码。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Clamps to the last known page; e.g. entering 9 with 4 total pages loads page 4.
        _page = Math.Min(page, Math.Max(1, _totalPages));
        await ReloadAsync();
    }

    /// <summary>
    /// Refreshes the grid from the service. Tamperedness is evaluated inside the guarded section,
    /// but the prompts run only after the guard is cleared, because acting on a prompt reloads the
    /// list.
    /// </summary>
    private async Task ReloadAsync()
    {
        // With no service the grid is emptied and a message is shown; the loading guard is never
        // touched.
        if (_kb is null)
        {
            EmptyText.Text = "知识库服务未注册。";
            EmptyText.Visibility = Visibility.Visible;
            DocumentsGrid.ItemsSource = null;
            return;
        }

        if (_loading)
            return;

        _loading = true;
        // Filled inside the try block; it stays empty if loading fails, so no prompts follow an
        // error.
        List<(Guid Id, string Name)> tamperedToOffer = [];
        try
        {
            await _kb.EnsureReadyAsync().ConfigureAwait(true);
            // Expands checked tags into single extensions; e.g. checking Excel and CSV yields
            // ".xlsx", ".xlsm", ".csv".
            var selectedExts = _typeChecks.Values
                .Where(c => c.IsChecked == true)
                .SelectMany(c => ((string)c.Tag).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An empty extension selection and a blank tag box are sent as null rather than as
            // empty values. The filename keyword is passed untrimmed.
            var query = new KnowledgeListQuery
            {
                UserId = _userId,
                FilenameKeyword = FilenameKeywordBox.Text,
                Tag = string.IsNullOrWhiteSpace(TagFilterBox.Text) ? null : TagFilterBox.Text.Trim(),
                Extensions = selectedExts.Count > 0 ? selectedExts : null,
                Page = _page,
                PageSize = _pageSize
            };

            var result = await _kb.QueryAsync(query).ConfigureAwait(true);
            // The service may adjust page and size; adopting its values keeps the pager
            // consistent. Total pages is floored at 1, so the label reads "1 / 1" even for an
            // empty result.
            _page = result.Page;
            _pageSize = result.PageSize;
            _totalPages = Math.Max(1, result.TotalPages);

            // Projects items into display rows. The raw status is kept next to its label for the
            // tampered check, error text is cut to 80 characters, and the creation time is
            // converted to local time.
            var rows = result.Items.Select(i => new DocumentRow
            {
                Id = i.Id,
                OriginalFilename = i.OriginalFilename,
                Extension = i.Extension,
                TypeLabel = FormatType(i.Extension),
                StatusLabel = FormatStatus(i.Status),
                Status = i.Status,
                TagsDisplay = i.TagsDisplay,
                ErrorMessage = Truncate(i.ErrorMessage, 80),
                CreatedAtText = i.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            }).ToList();

            DocumentsGrid.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ListSummaryText.Text = $"共 {result.TotalCount} 条";
            PageInfoText.Text = $"第 {_page} / {_totalPages} 页";
            JumpPageBox.Text = _page.ToString();

            // Reselects and scrolls to the highlighted document only if it is among the rows just
            // loaded.
            if (_highlightDocumentId is { } hid)
            {
                var match = rows.FirstOrDefault(r => r.Id == hid);
                if (match is not null)
                {
                    DocumentsGrid.SelectedItem = match;
                    DocumentsGrid.ScrollIntoView(match);
                }
            }

            // Add has a side effect inside Where: a tampered row is taken only the first time it
            // is seen. Cancelling its prompt therefore does not bring it back for this window.
            tamperedToOffer = rows
                .Where(r => r.Status == "tampered" && _tamperedPrompted.Add(r.Id))
                .Select(r => (r.Id, r.OriginalFilename))
                .ToList();
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, "加载列表失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _loading = false;
        }

        // Prompts one at a time; a failure on one document is reported and the rest are still
        // offered.
        foreach (var (id, name) in tamperedToOffer)
        {
            try
            {
                await OfferTamperedAsync(id, name).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(this, ex.Message, "篡改处置", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Asks what to do with a document whose source file is missing or altered. Yes marks it not
    /// searchable, No deletes it, and Cancel or closing the dialog leaves it unchanged without
    /// reloading.
    /// </summary>
    private async Task OfferTamperedAsync(Guid id, string filename)
    {
        var choice = WpfMessageBox.Show(this,
            $"文档「{filename}」原文缺失或被篡改。\n\n选择「是」：标记为不可检索（保留记录）\n选择「否」：删除该文档\n选择「取消」：稍后处理（可重新导入覆盖）",
            "篡改处置",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        if (_kb is null)
            return;

        if (choice == MessageBoxResult.Yes)
            await _kb.MarkNotSearchableAsync(id, _userId).ConfigureAwait(true);
        else if (choice == MessageBoxResult.No)
            await _kb.DeleteAsync(id, _userId).ConfigureAwait(true);
        else
            return;

        // Clears the guard so the reload below passes its _loading check and shows the changed
        // status.
        _loading = false;
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Imports the selected files one after another with the PDF options from the form, reporting
    /// progress in the status line and then reloading from page 1.
    /// </summary>
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_kb is null)
        {
            WpfMessageBox.Show(this, "知识库服务未注册。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (_importing)
        {
            WpfMessageBox.Show(this, "正在导入队列中，请稍候。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "选择要导入的知识库文档",
            Filter = "支持的文档与图片|*.txt;*.md;*.csv;*.log;*.json;*.docx;*.xlsx;*.xlsm;*.pdf;*.xml;*.html;*.htm;*.yaml;*.yml;*.ini;*.conf;*.cfg;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|图片|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|PDF|*.pdf|所有文件|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog(this) != true || dialog.FileNames.Length == 0)
            return;

        // The page limit defaults to 50 when the box is not a number, otherwise it is clamped to
        // 1..200; e.g. "500" becomes 200 and "0" becomes 1.
        var maxPages = 50;
        if (int.TryParse(MaxPagesBox.Text?.Trim(), out var mp))
            maxPages = Math.Clamp(mp, 1, 200);

        // Both the flag and the disabled button are restored in finally, whether the batch ends
        // normally or by exception.
        _importing = true;
        ImportButton.IsEnabled = false;
        // Progress<T> created on the UI thread posts its callbacks back there, so the service can
        // report from the worker thread.
        var progress = new Progress<string>(msg => ImportStatusText.Text = msg);

        // Read once so every file in the batch uses the same options even if the checkboxes change
        // mid-batch.
        var pdfAllowOcr = AllowOcrCheck.IsChecked == true;
        var pdfEnableStructure = EnableStructureCheck.IsChecked == true;

        try
        {
            var files = dialog.FileNames;
            for (var i = 0; i < files.Length; i++)
            {
                var path = files[i];
                ImportStatusText.Text = $"队列 {i + 1}/{files.Length}：{Path.GetFileName(path)}";

                // The import runs on a thread-pool thread, so the conflict callback marshals the
                // dialog to the UI thread through the Dispatcher and returns the user's choice to
                // the service.
                var importRequest = new KnowledgeImportRequest
                {
                    SourcePath = path,
                    UserId = _userId,
                    Progress = progress,
                    PdfAllowOcr = pdfAllowOcr,
                    PdfEnableStructure = pdfEnableStructure,
                    PdfMaxPages = maxPages,
                    OnConflictAsync = async conflict => await Dispatcher.InvokeAsync(() =>
                        KnowledgeConflictDialog.Show(
                            this,
                            conflict.ExistingOriginalFilename,
                            conflict.SimilarityScore,
                            conflict.AdviceRecommend,
                            conflict.AdviceReason))
                };

                // Task.Run keeps the import off the UI thread; resuming on the captured context
                // lets the status text be updated afterwards.
                var result = await Task.Run(() => _kb.ImportAsync(importRequest), CancellationToken.None)
                    .ConfigureAwait(true);

                ImportStatusText.Text = $"[{i + 1}/{files.Length}] {result.Message}";

                // Genuine failures get a warning, using a dedicated caption when the message names
                // the unready recognition component. Duplicates get an information box. Successes
                // and cancellations only update the status line.
                if (!result.Success && !result.Cancelled && !result.SkippedDuplicate)
                {
                    if (result.Message.Contains("文档识别组件未就绪", StringComparison.Ordinal))
                    {
                        WpfMessageBox.Show(this, result.Message, "文档识别组件未就绪", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        WpfMessageBox.Show(this, result.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else if (result.SkippedDuplicate)
                {
                    WpfMessageBox.Show(this, result.Message, "重复文件", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            // Reached only if no file threw; an exception stops the remaining files, and the list
            // is then not reloaded.
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ImportStatusText.Text = "导入异常";
            WpfMessageBox.Show(this, ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _importing = false;
            ImportButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The service resolves the document to a local path; a blank path means the source is missing
    /// or could not be decrypted. Otherwise the file is opened with the shell's default program.
    /// </summary>
    private async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if (_kb is null)
            return;

        if (!TryGetDocumentId(sender, out var id))
            return;

        try
        {
            var path = await _kb.OpenDocumentAsync(id, _userId).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(path))
            {
                WpfMessageBox.Show(this, "无法打开：原文缺失或解密失败。", "打开失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the document, prefills the edit dialog with its current name, tags and aliases, then
    /// applies the edits. A null dialog result means the user cancelled.
    /// </summary>
    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (_kb is null)
            return;

        if (!TryGetDocumentId(sender, out var id))
            return;

        KnowledgeDocument? doc;
        try
        {
            doc = await _kb.GetAsync(id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "修改失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (doc is null)
        {
            WpfMessageBox.Show(this, "文档不存在。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var currentTags = KnowledgeTags.ReadTags(doc.MetadataJson);
        // Documents without routing metadata get an empty alias list, so the dialog field starts
        // blank.
        var currentAliases = KnowledgeRoutingMetadata.TryRead(doc.MetadataJson, doc.OriginalFilename)?.Aliases
                             ?? Array.Empty<string>();

        var edit = KnowledgeDocumentEditDialog.Show(
            this,
            doc.OriginalFilename,
            doc.Extension,
            string.Join(", ", currentTags),
            string.Join(", ", currentAliases));

        if (edit is null)
            return;

        try
        {
            // Renaming comes first; if it is rejected, tags and aliases are not written. An
            // exception after a successful rename leaves the new name in place.
            var renameResult = await _kb.RenameAsync(id, _userId, edit.NewOriginalFilename).ConfigureAwait(true);
            if (!renameResult.Success)
            {
                WpfMessageBox.Show(this, renameResult.Message, "修改失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await _kb.SetTagsAsync(id, _userId, edit.Tags).ConfigureAwait(true);
            await _kb.SetAliasesAsync(id, _userId, edit.Aliases).ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "修改失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Queues re-embedding of one document. The second status text reports queueing, not
    /// completion.
    /// </summary>
    private async void Reembed_Click(object sender, RoutedEventArgs e)
    {
        if (_kb is null)
            return;

        if (!TryGetDocumentId(sender, out var id))
            return;

        try
        {
            ImportStatusText.Text = "已排队重新向量化…";
            await _kb.ReembedDocumentAsync(_userId, id).ConfigureAwait(true);
            ImportStatusText.Text = "重新向量化已入队（后台进行）";
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "向量化失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A null queue means term extraction is disabled by configuration. Enqueueing is synchronous
    /// and only updates the status line.
    /// </summary>
    private void EnrichTerms_Click(object sender, RoutedEventArgs e)
    {
        if (_termQueue is null)
        {
            WpfMessageBox.Show(this, "LLM 抽词未启用（Knowledge:LlmTerms:Enabled=false）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TryGetDocumentId(sender, out var id))
            return;

        _termQueue.EnqueueDocument(id);
        ImportStatusText.Text = "LLM 抽词已入队（合并别名/关键词，不覆盖用户手写优先项）";
    }

    /// <summary>
    /// Asks for confirmation, then queues re-embedding of all of this user's ready documents.
    /// </summary>
    private async void ReembedAll_Click(object sender, RoutedEventArgs e)
    {
        if (_kb is null)
            return;

        if (WpfMessageBox.Show(this, "将对本用户全部就绪文档重新向量化，继续？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            ImportStatusText.Text = "全部重新向量化已入队…";
            await _kb.ReembedAllAsync(_userId).ConfigureAwait(true);
            ImportStatusText.Text = "全部重新向量化已入队（后台进行）";
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "向量化失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A false result from the service is shown as a warning, but the list is still reloaded so it
    /// reflects the current state.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_kb is null)
            return;

        if (!TryGetDocumentId(sender, out var id))
            return;

        if (WpfMessageBox.Show(this, "确定删除该知识库文档吗？将移除分块索引与本地原文副本，且不可用于检索/训练。",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            var ok = await _kb.DeleteAsync(id, _userId).ConfigureAwait(true);
            if (!ok)
                WpfMessageBox.Show(this, "删除失败或文档不存在。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);

            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(this, ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Reads the document id from the clicked button's Tag, accepting either a Guid or a string
    /// that parses as one. Any other sender or tag yields false and the default id.
    /// </summary>
    private static bool TryGetDocumentId(object sender, out Guid id)
    {
        id = default;
        if (sender is not Button { Tag: var tag })
            return false;

        if (tag is Guid guid)
        {
            id = guid;
            return true;
        }

        if (tag is string s && Guid.TryParse(s, out guid))
        {
            id = guid;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Turns an extension into a column label, e.g. ".pdf" becomes "PDF"; a blank extension shows a
    /// dash.
    /// </summary>
    private static string FormatType(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return "—";
        return extension.TrimStart('.').ToUpperInvariant();
    }

    /// <summary>
    /// Maps known status codes to display labels; unknown codes are shown unchanged.
    /// </summary>
    private static string FormatStatus(string status) => status switch
    {
        "ready" => "就绪",
        "processing" => "处理中",
        "failed" => "失败",
        "tampered" => "异常",
        "pending" => "待处理",
        _ => status
    };

    /// <summary>
    /// Cuts to n characters and appends an ellipsis, e.g. a 100-character message with n = 80
    /// becomes 80 characters plus "…". Null or whitespace yields an empty string.
    /// </summary>
    private static string Truncate(string? s, int n)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";
        return s.Length > n ? s[..n] + "…" : s;
    }

    /// <summary>
    /// Display model bound to the grid. Status holds the raw code used for the tampered check, and
    /// StatusLabel holds the text shown.
    /// </summary>
    private sealed class DocumentRow
    {
        public Guid Id { get; set; }
        public string OriginalFilename { get; set; } = "";
        public string Extension { get; set; } = "";
        public string TypeLabel { get; set; } = "";
        public string StatusLabel { get; set; } = "";
        public string Status { get; set; } = "";
        public string TagsDisplay { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
        public string CreatedAtText { get; set; } = "";
    }
}
