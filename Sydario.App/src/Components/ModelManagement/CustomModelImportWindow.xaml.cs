/*
 * Runs a two-mode dialog for adding a custom model. The first tab reads a chosen GGUF file, which
 * may be a single file or a multi-shard set, and suggests a display name and an Ollama name. The
 * second tab lists local Ollama models that are not yet in configuration and binds one of them.
 * The confirm button picks the mode by tab index, checks the text boxes, builds a
 * CustomModelImportRequest and passes a service call to ExecuteImportAsync, which runs it on a
 * worker thread with a cancellation token and progress reports. The _importing flag and _importCts
 * are shared state that live for one import and gate the browse, refresh, confirm and close
 * handlers; on success ImportSucceeded and DialogResult are set and the window closes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sydario.ModelManagement.Services;
using Microsoft.Win32;

namespace Sydario.App.Components.ModelManagement;

/// <summary>自定义模型添加向导：GGUF 导入 或 绑定本机 Ollama 已有模型。</summary>
public partial class CustomModelImportWindow : Window
{
    private readonly ICustomModelImportService _importService;
    /// <summary>
    /// Holds the last successful GGUF inspection and is reset to null when reading fails, so
    /// RunGgufImportAsync refuses to import a file that could not be read.
    /// </summary>
    private GgufShardSet? _inspectedShards;
    /// <summary>
    /// Is non-null only while ExecuteImportAsync runs, which is why the cancel and close handlers
    /// call it with the null-conditional operator.
    /// </summary>
    private CancellationTokenSource? _importCts;
    private bool _importing;

    /// <summary>用户是否已成功写入配置。</summary>
    public bool ImportSucceeded { get; private set; }

    public CustomModelImportWindow(ICustomModelImportService importService)
    {
        InitializeComponent();
        _importService = importService ?? throw new ArgumentNullException(nameof(importService));
        // Application.Current can be null, and in that case the window simply has no owner.
        Owner = Application.Current?.MainWindow;
        // Loads the local Ollama list once the window is shown. The handler is async void, so a
        // failure must be caught here and shown in the hint text, because otherwise it would
        // escape the handler.
        Loaded += async (_, _) =>
        {
            try
            {
                await RefreshLocalOllamaAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LocalOllamaHint.Text = $"加载本机模型失败: {ex.Message}";
            }
        };
    }

    private async void BrowseGguf_Click(object sender, RoutedEventArgs e)
    {
        if (_importing)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "选择 GGUF 模型文件",
            Filter = "GGUF 模型 (*.gguf)|*.gguf|所有文件 (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        GgufPathBox.Text = dialog.FileName;
        GgufInfoText.Text = "正在读取文件…";
        // Confirm stays disabled until inspection and name suggestion both succeed, and it stays
        // disabled after a failure.
        ConfirmButton.IsEnabled = false;

        try
        {
            var shards = await _importService.InspectGgufAsync(dialog.FileName).ConfigureAwait(true);
            _inspectedShards = shards;
            var size = FormatBytes(shards.TotalBytes);
            GgufInfoText.Text = shards.IsSharded
                ? $"已识别多分片：{shards.ShardPaths.Count} 个文件，合计 {size}。主分片：{System.IO.Path.GetFileName(shards.PrimaryPath)}"
                : $"已识别单文件 GGUF，大小 {size}。";

            var display = _importService.SuggestDisplayName(shards.DisplayBaseName);
            GgufDisplayNameBox.Text = display;
            // The suggested Ollama name goes through the service's uniqueness check before it is
            // put in the box; the user can still change the box afterwards.
            GgufOllamaNameBox.Text = await _importService.EnsureUniqueOllamaNameAsync(
                _importService.SuggestOllamaName(shards.DisplayBaseName)).ConfigureAwait(true);
            ConfirmButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            _inspectedShards = null;
            GgufInfoText.Text = $"读取失败: {ex.Message}";
            MessageBox.Show(this, ex.Message, "无法导入该文件", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RefreshLocalOllama_Click(object sender, RoutedEventArgs e)
    {
        if (_importing)
        {
            return;
        }

        try
        {
            await RefreshLocalOllamaAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LocalOllamaHint.Text = $"加载本机模型失败: {ex.Message}";
        }
    }

    private async Task RefreshLocalOllamaAsync()
    {
        LocalOllamaHint.Text = "正在刷新…";
        var models = await _importService.ListUnregisteredOllamaModelsAsync().ConfigureAwait(true);
        LocalOllamaList.ItemsSource = models;
        LocalOllamaHint.Text = models.Count == 0
            ? "没有可登记的本机模型（均已写入配置，或本机尚无 Ollama 模型）。"
            : $"共 {models.Count} 个可登记模型。";
    }

    private void LocalOllamaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern match also skips a cleared selection, such as the null selection left after
        // the list's ItemsSource is replaced.
        if (LocalOllamaList.SelectedItem is not string name)
        {
            return;
        }

        LocalOllamaNameBox.Text = name;
        LocalDisplayNameBox.Text = _importService.SuggestDisplayName(name);
    }

    private async void ConfirmImport_Click(object sender, RoutedEventArgs e)
    {
        if (_importing)
        {
            return;
        }

        // Tab index 0 is the GGUF tab, and every other index takes the local-registration path.
        if (ModeTabs.SelectedIndex == 0)
        {
            await RunGgufImportAsync().ConfigureAwait(true);
        }
        else
        {
            await RunLocalRegisterAsync().ConfigureAwait(true);
        }
    }

    private async Task RunGgufImportAsync()
    {
        if (_inspectedShards == null)
        {
            MessageBox.Show(this, "请先选择并成功读取 GGUF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Trimming first means that whitespace-only names are rejected by the check below.
        var display = GgufDisplayNameBox.Text?.Trim() ?? string.Empty;
        var ollama = GgufOllamaNameBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(display) || string.IsNullOrWhiteSpace(ollama))
        {
            MessageBox.Show(this, "显示名称与 Ollama 模型名均不能为空。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var tags = CollectTags(GgufTagRouter, GgufTagDeep);
        MaybeHintNoTags(tags);

        // Only the primary shard path goes into the request; the other shard paths found by
        // inspection are not passed.
        var request = new CustomModelImportRequest
        {
            DisplayName = display,
            OllamaName = ollama,
            GgufPrimaryPath = _inspectedShards.PrimaryPath,
            Tags = tags,
            ImportKind = "gguf"
        };

        var progress = CreateProgress();
        await ExecuteImportAsync(ct => _importService.ImportFromGgufAsync(request, progress, ct)).ConfigureAwait(true);
    }

    private async Task RunLocalRegisterAsync()
    {
        var ollama = LocalOllamaNameBox.Text?.Trim() ?? string.Empty;
        var display = LocalDisplayNameBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(ollama))
        {
            MessageBox.Show(this, "请先选择一个本机 Ollama 模型。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Unlike the GGUF path, an empty display name here falls back to the Ollama name instead
        // of blocking the import.
        if (string.IsNullOrWhiteSpace(display))
        {
            display = ollama;
        }

        var tags = CollectTags(LocalTagRouter, LocalTagDeep);
        MaybeHintNoTags(tags);

        // OllamaName and ExistingOllamaName are both set to the selected model name.
        var request = new CustomModelImportRequest
        {
            DisplayName = display,
            OllamaName = ollama,
            ExistingOllamaName = ollama,
            Tags = tags,
            ImportKind = "local_ollama"
        };

        var progress = CreateProgress();
        await ExecuteImportAsync(ct => _importService.RegisterLocalOllamaAsync(request, progress, ct)).ConfigureAwait(true);
    }

    private IProgress<CustomModelImportProgress> CreateProgress()
    {
        // Progress<T> captures the synchronization context of the thread that creates it, which
        // here is the UI thread, so this callback can update controls even though reports come
        // from the Task.Run worker.
        return new Progress<CustomModelImportProgress>(p =>
        {
            ProgressStageText.Text = string.IsNullOrWhiteSpace(p.Message) ? "进行中…" : p.Message;
            ProgressDetailText.Text = string.IsNullOrWhiteSpace(p.Stage) ? string.Empty : $"阶段: {p.Stage}";
            // An absent value or one outside 0–100 makes the bar indeterminate; for example, 42
            // shows 42%, while -1 or null shows a moving bar.
            if (p.PercentHint is { } pct && pct is >= 0 and <= 100)
            {
                ImportProgressBar.IsIndeterminate = false;
                ImportProgressBar.Value = pct;
            }
            else
            {
                ImportProgressBar.IsIndeterminate = true;
            }
        });
    }

    private async Task ExecuteImportAsync(Func<CancellationToken, Task> work)
    {
        // The flag is set before the first await, so further clicks on confirm, browse or refresh
        // are ignored until the finally block clears it.
        _importing = true;
        _importCts = new CancellationTokenSource();
        SetImportUiBusy(true);
        ProgressPanel.Visibility = Visibility.Visible;
        ImportProgressBar.IsIndeterminate = true;
        ProgressStageText.Text = "开始";
        ProgressDetailText.Text = "正在后台执行导入，请稍候…";

        try
        {
            var ct = _importCts.Token;
            // Task.Run moves the service call off the UI thread. The token passed to Task.Run only
            // prevents a start that has already been cancelled, so stopping partway depends on the
            // work observing ct.
            await Task.Run(() => work(ct), ct).ConfigureAwait(true);
            ImportSucceeded = true;
            ProgressStageText.Text = "完成";
            ProgressDetailText.Text = "导入成功。";
            ImportProgressBar.IsIndeterminate = false;
            ImportProgressBar.Value = 100;
            MessageBox.Show(this, "模型已导入，可在已下载列表中查看并绑定。", "导入成功", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // A cancel from the cancel button ends here, with ImportSucceeded left false and the
            // dialog still open for another try.
            ProgressStageText.Text = "已取消";
            ProgressDetailText.Text = "导入已取消；若有半成品已尝试清理。源 GGUF 文件未改动。";
            MessageBox.Show(this, "导入已取消。", "已取消", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ProgressStageText.Text = "失败";
            ProgressDetailText.Text = ex.Message;
            MessageBox.Show(this, $"导入失败：{ex.Message}", "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _importing = false;
            // The source is disposed and cleared in finally, so each import gets a new source and
            // a cancel after the import finds null rather than a disposed source.
            _importCts?.Dispose();
            _importCts = null;
            SetImportUiBusy(false);
        }
    }

    private void CancelImport_Click(object sender, RoutedEventArgs e)
    {
        // The try keeps an exception thrown by Cancel, for example from a registered callback,
        // from escaping the click handler; the status text is then left unchanged.
        try
        {
            _importCts?.Cancel();
            ProgressDetailText.Text = "正在取消并清理半成品…";
        }
        catch
        {
            // ignore
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_importing)
        {
            var result = MessageBox.Show(
                this,
                "导入仍在进行。关闭将取消导入并清理半成品（不删除源 GGUF）。确定关闭？",
                "确认关闭",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // This only signals cancellation: Close runs right away without waiting for the worker
            // to stop.
            _importCts?.Cancel();
        }

        Close();
    }

    private void SetImportUiBusy(bool busy)
    {
        ConfirmButton.IsEnabled = !busy;
        ModeTabs.IsEnabled = !busy;
        // The cancel button is visible only while an import is busy.
        CancelImportButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Tags are added in a fixed order, router before deep_reasoning. An empty list is allowed and
    /// only triggers the hint.
    /// </summary>
    private static List<string> CollectTags(CheckBox router, CheckBox deep)
    {
        var tags = new List<string>();
        if (router.IsChecked == true)
        {
            tags.Add("router");
        }

        if (deep.IsChecked == true)
        {
            tags.Add("deep_reasoning");
        }

        return tags;
    }

    private void MaybeHintNoTags(IReadOnlyList<string> tags)
    {
        if (tags.Count > 0)
        {
            return;
        }

        MessageBox.Show(
            this,
            "未勾选功能标签：模型仍会出现在已下载列表，并可手动「更换模型」绑定；但不会参与按标签的自动兜底。",
            "提示",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached. For example,
    /// 1,572,864 bytes gives 1536 and then 1.5, shown as "1.5 MB"; values beyond the TB range stay
    /// in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double value = bytes;
        string[] units = { "KB", "MB", "GB", "TB" };
        // Starts at -1 because the do loop always divides at least once, which lands on KB at
        // index 0.
        var index = -1;
        do
        {
            value /= 1024.0;
            index++;
        }
        while (value >= 1024 && index < units.Length - 1);

        return $"{value:0.##} {units[index]}";
    }
}
