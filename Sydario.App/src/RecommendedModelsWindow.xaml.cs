/*
 * Shows the recommended models from the model management service in a window, lets the user filter
 * them by name, size band and tag, and downloads the chosen model. Initial load, search and
 * refresh all go through LoadRecommendedModels. It refills the one observable collection bound to
 * the result list, so each search reloads the full list first and then narrows that collection in
 * place. A download runs as a loop around a progress window, and each pass gets its own
 * cancellation source. Each pass tries the image-generation service, then the CDN importer, then
 * the service download, and the window's flags decide whether the pass ended in completion, cancel
 * with cleanup, failure or pause.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Sydario.App.Components.ModelManagement;
using Sydario.App.ImageGen;
using Sydario.AssetDistribution.Models;
using Sydario.App.Services;
using Sydario.App.Utils;
using Microsoft.Extensions.DependencyInjection;
using OllamaDownloadInfo = WslContainerd.Ollama.DownloadProgressInfo;
using OllamaState = WslContainerd.Ollama.DownloadState;

namespace Sydario.App;

/// <summary>
/// 推荐模型查看器
/// </summary>
public partial class RecommendedModelsWindow : Window
{
    /// <summary>
    /// Provides the recommended list, the final download path and the cleanup of partial downloads.
    /// </summary>
    private readonly IModelManagementDataService _modelManagementService;
    /// <summary>
    /// May be null; then non-image models skip the CDN attempt and use the service download
    /// directly.
    /// </summary>
    private readonly ICdnModelImportService? _cdnModelImport;
    /// <summary>
    /// Bound to ModelSearchResults and holds both the full list and search results, so after a
    /// search only the matches remain until the next reload. Downloads and the details dialog look
    /// models up here, so they only see what the list currently shows.
    /// </summary>
    private ObservableCollection<ModelInfo> _recommendedModels = new();
    private bool _isLoading = false;
    private string _statusMessage = "就绪";

    public RecommendedModelsWindow(
        IModelManagementDataService modelManagementService,
        ICdnModelImportService? cdnModelImport)
    {
        // Must run first because the named controls assigned below are created by it.
        InitializeComponent();
        _modelManagementService = modelManagementService;
        _cdnModelImport = cdnModelImport;

        // 设置数据绑定
        ModelSearchResults.ItemsSource = _recommendedModels;
        StatusText.Text = _statusMessage;

        // 窗口加载完成后自动加载推荐模型
        Loaded += RecommendedModelsWindow_Loaded;
    }

    /// <summary>
    /// 窗口加载完成后自动加载推荐模型
    /// </summary>
    private async void RecommendedModelsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // An exception leaving an async void handler can't be awaited by anyone, so failures are
        // caught here and shown in a message box.
        try
        {
            await LoadRecommendedModels();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载推荐模型失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 加载推荐模型列表
    /// </summary>
    private async Task LoadRecommendedModels()
    {
        try
        {
            // The collection is cleared before the await, so the list stays empty while the
            // request is in flight, and also stays empty if the request fails.
            SetLoadingState(true, "正在获取推荐模型...");

            // 清空现有数据
            _recommendedModels.Clear();

            // 调用模型管理服务获取推荐模型
            var recommendedModels = await _modelManagementService.GetRecommendedModelsAsync();

            // 添加到数据集合
            foreach (var model in recommendedModels)
            {
                // Each Add raises a change notification on the bound collection, so the list fills
                // item by item.
                _recommendedModels.Add(model);
            }

            // 更新搜索结果标题
            SearchResultsTitle.Text = $"推荐模型列表 ({_recommendedModels.Count} 个)";

            SetLoadingState(false, $"推荐模型加载完成，共 {_recommendedModels.Count} 个模型");
        }
        catch (Exception ex)
        {
            // The error is reported and not rethrown, so callers such as PerformSearch and the
            // download loop carry on with the collection left empty by the earlier Clear.
            SetLoadingState(false, $"获取推荐失败: {ex.Message}");
            MessageBox.Show($"获取推荐模型失败: {ex.Message}\n\n请检查服务状态或联系技术支持。", "推荐加载失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 搜索模型按钮点击事件
    /// </summary>
    private async void SearchModels_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetLoadingState(true, "正在搜索推荐模型...");

            // The placeholder text counts as no search term, matching the focus handlers that swap
            // it in and out.
            var searchTerm = SearchNameBox.Text == "模型名称" ? "" : SearchNameBox.Text;
            // Filter values come from the selected ComboBoxItem's Tag; no selection or no Tag
            // gives null, which turns that filter off.
            var sizeFilter = (SizeRangeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            var typeFilter = (TypeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            // 调用服务搜索模型
            await PerformSearch(searchTerm, sizeFilter, typeFilter);

            // This count is taken after PerformSearch has replaced the collection with the
            // filtered matches.
            SetLoadingState(false, $"搜索完成，找到 {_recommendedModels.Count} 个推荐模型");
        }
        catch (Exception ex)
        {
            SetLoadingState(false, $"搜索失败: {ex.Message}");
            MessageBox.Show($"搜索失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 执行搜索操作
    /// </summary>
    private async Task PerformSearch(string? searchTerm, string? sizeFilter, string? typeFilter)
    {
        try
        {
            // 获取所有推荐模型（先刷新）
            await LoadRecommendedModels();

            // 应用过滤条件
            var filteredModels = _recommendedModels.AsEnumerable();

            // 名称搜索过滤
            if (!string.IsNullOrEmpty(searchTerm))
            {
                // Matches by case-insensitive substring, so "qwen" finds "Qwen2.5"; a null
                // Description counts as no match.
                filteredModels = filteredModels.Where(model =>
                    model.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                    (model.Description?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // 类型过滤
            if (!string.IsNullOrEmpty(typeFilter))
            {
                // A model passes only if one of its tags equals the filter, ignoring case; null
                // Tags gives null, which fails the == true test.
                filteredModels = filteredModels.Where(model =>
                    model.Tags?.Any(tag => tag.Equals(typeFilter, StringComparison.OrdinalIgnoreCase)) == true);
            }

            // 大小范围过滤
            if (!string.IsNullOrEmpty(sizeFilter))
            {
                filteredModels = filteredModels.Where(model =>
                {
                    // An unrecognised size tag keeps every model.
                    switch (sizeFilter)
                    {
                        case "Small":
                            return IsSmallModel(model);
                        case "Medium":
                            return IsMediumModel(model);
                        case "Large":
                            return IsLargeModel(model);
                        case "ExtraLarge":
                            return IsExtraLargeModel(model);
                        default:
                            return true;
                    }
                });
            }

            // The query is lazy over _recommendedModels itself, so it must be materialised before
            // the Clear below; otherwise it would enumerate an emptied or changing collection.
            var results = filteredModels.ToList();

            // 更新UI显示
            _recommendedModels.Clear();
            foreach (var model in results)
            {
                _recommendedModels.Add(model);
            }

            // 更新搜索结果标题
            SearchResultsTitle.Text = $"搜索结果 ({_recommendedModels.Count} 个)";
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 刷新推荐按钮点击事件
    /// </summary>
    private async void RefreshRecommendations_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadRecommendedModels();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"刷新推荐模型失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 下载模型按钮点击事件
    /// </summary>
    private async void DownloadModel_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the model name; other senders are ignored.
        if (sender is not Button { Tag: string modelName } button)
            return;

        // 禁用按钮防止重复点击
        button.IsEnabled = false;
        // Saved so the finally block can restore the label on every exit path.
        var originalContent = button.Content;
        button.Content = "下载中...";

        DownloadProgressWindow? progressWindow = null;

        try
        {
            progressWindow = new DownloadProgressWindow(modelName);
            progressWindow.Show();

            // Each pass is one download attempt. A pause cancels that attempt's token, and a
            // resume starts a new pass.
            bool done = false;
            while (!done)
            {
                // Once the window has been closed while paused, no further attempt is started.
                if (progressWindow.UserClosedWhilePaused &&
                    progressWindow.Phase == DownloadProgressWindow.UiPhase.Paused)
                    break;

                // A new source is made on each pass because a source that has been cancelled can't
                // be reset.
                using var cts = new CancellationTokenSource();
                progressWindow.AttachCancellation(cts, exitMeansPause: false);
                progressWindow.SetRunning();

                // Progress<T> captures the UI synchronisation context when it is constructed, so
                // this callback runs on the UI thread. It copies the Ollama progress record into
                // the window's own progress type field by field.
                var progress = new Progress<OllamaDownloadInfo>(progressInfo =>
                {
                    var modelProgressInfo = new DownloadProgressInfo
                    {
                        ProgressPercentage = progressInfo.ProgressPercentage,
                        StatusMessage = progressInfo.StatusMessage,
                        TotalBytes = progressInfo.TotalSize,
                        BytesDownloaded = progressInfo.CompletedSize,
                        SpeedBytesPerSecond = progressInfo.DownloadSpeed,
                        EstimatedTimeRemaining = progressInfo.EstimatedTimeRemaining,
                        State = progressInfo.State
                    };
                    progressWindow.UpdateProgress(modelProgressInfo);
                });

                bool success;
                // Cancellation is turned into a false result, so the checks below use the window's
                // flags to tell a pause from a cancel.
                try
                {
                    success = await DownloadWithCdnPreferenceAsync(modelName, progressWindow, progress, cts.Token)
                        .ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    success = false;
                }

                if (success)
                {
                    progressWindow.ShowCompleted();
                    MessageBox.Show($"模型 {modelName} 下载完成！", "下载成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloads the list after a successful install so the list is fetched again.
                    await LoadRecommendedModels().ConfigureAwait(true);
                    done = true;
                    continue;
                }

                // This is checked before the token test because a cancel-with-cleanup also cancels
                // the token, and here the partial data must be removed.
                if (progressWindow.WantsTrueCancelCleanup)
                {
                    try
                    {
                        // Cleanup errors are swallowed so the cancelled state is still shown.
                        await _modelManagementService.CleanupIncompleteDownloadAsync(modelName).ConfigureAwait(true);
                    }
                    catch
                    {
                        // 清理失败不影响界面判定
                    }

                    progressWindow.ShowTrueCancelled();
                    MessageBox.Show($"已取消并清理「{modelName}」本次下载残片。", "已清理", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadRecommendedModels().ConfigureAwait(true);
                    done = true;
                    continue;
                }

                // If no cancel was requested, a false result is a failure. This includes the
                // CDN-only and declined-fallback paths, which already called ShowFailed with their
                // own text.
                if (!cts.IsCancellationRequested)
                {
                    progressWindow.ShowFailed("下载失败");
                    done = true;
                    continue;
                }

                // The run was cancelled but the window is gone or was closed while paused, so the
                // loop ends without a pause prompt.
                if (progressWindow.UserClosedWhilePaused || !progressWindow.IsVisible)
                {
                    done = true;
                    continue;
                }

                // Any other cancellation is treated as a pause: the loop waits for the user to
                // resume or leave.
                progressWindow.ShowPaused();
                var resume = await progressWindow.WaitForResumeOrExitAsync().ConfigureAwait(true);

                // The user may choose cancel-with-cleanup while paused, so the flag is checked
                // again after the wait.
                if (progressWindow.WantsTrueCancelCleanup)
                {
                    try
                    {
                        await _modelManagementService.CleanupIncompleteDownloadAsync(modelName).ConfigureAwait(true);
                    }
                    catch
                    {
                    }

                    progressWindow.ShowTrueCancelled();
                    await LoadRecommendedModels().ConfigureAwait(true);
                    done = true;
                    continue;
                }

                // A resume leaves done false, so the loop starts another attempt with a new token.
                if (!resume)
                {
                    done = true;
                }
            }
        }
        catch (Exception ex)
        {
            // progressWindow is null if the window's constructor threw.
            progressWindow?.ShowFailed(ex.Message);
            MessageBox.Show($"下载模型 {modelName} 失败: {ex.Message}", "下载失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // 恢复按钮状态
            button.IsEnabled = true;
            button.Content = originalContent;
        }
    }

    /// <summary>
    /// CDN（UAR）为主；生图与 omni 仅走 CDN，不生成 ollama run。
    /// </summary>
    private async Task<bool> DownloadWithCdnPreferenceAsync(
        string displayName,
        DownloadProgressWindow progressWindow,
        IProgress<OllamaDownloadInfo> ollamaProgress,
        CancellationToken cancellationToken)
    {
        // Looks the name up ignoring case. If the model isn't in the current, possibly filtered,
        // collection, the result is null and the display name is used as the Ollama name.
        var model = _recommendedModels.FirstOrDefault(m => string.Equals(m.Name, displayName, StringComparison.OrdinalIgnoreCase));
        var ollamaName = string.IsNullOrWhiteSpace(model?.OllamaName) ? displayName : model!.OllamaName;

        // Image-generation names use the image service only when App.Services provides one; if it
        // doesn't, they fall through to the CDN and service paths.
        if (ImageGenCatalogLike(ollamaName))
        {
            if (Application.Current is App app &&
                app.Services.GetService<IImageGenerationService>() is { } imageGen)
            {
                var progress = new Progress<AcquireProgress>(p =>
                {
                    // Clamps and truncates the percent: 142.7 becomes 100, 57.9 becomes 57, and
                    // null becomes 0.
                    ollamaProgress.Report(new OllamaDownloadInfo
                    {
                        ProgressPercentage = (int)Math.Clamp(p.Percent ?? 0, 0, 100),
                        StatusMessage = string.IsNullOrWhiteSpace(p.Message) ? "正在下载生图资源…" : p.Message!,
                        TotalSize = p.TotalBytes ?? 0,
                        CompletedSize = p.BytesReceived,
                        DownloadSpeed = p.BytesPerSecond,
                        State = OllamaState.Downloading
                    });
                });
                await imageGen.EnsurePackageAsync(ollamaName, progress, cancellationToken).ConfigureAwait(true);
                ollamaProgress.Report(new OllamaDownloadInfo
                {
                    ProgressPercentage = 100,
                    StatusMessage = "生图资源已安装",
                    State = OllamaState.Completed
                });
                return true;
            }
        }

        // ── UAR 本地模型：优先 CDN（manifest + 分片）────────────────────────
        if (_cdnModelImport != null)
        {
            try
            {
                // The importer reports named phases; extract, import, register and complete are
                // all treated as finished downloading.
                var cdnProgress = new Progress<AcquireProgress>(p =>
                {
                    var phase = p.Phase ?? "";
                    var looksComplete = phase.Equals("extract", StringComparison.OrdinalIgnoreCase) ||
                                        phase.Equals("import", StringComparison.OrdinalIgnoreCase) ||
                                        phase.Equals("register", StringComparison.OrdinalIgnoreCase) ||
                                        phase.Equals("complete", StringComparison.OrdinalIgnoreCase);
                    // Example: phase "download" with Percent 42.5 gives 42. Phase "extract" with
                    // null Percent gives 100, and any late phase is forced to 100 even if Percent
                    // is lower.
                    var pct = (int)Math.Clamp(p.Percent ?? (looksComplete ? 100.0 : 0.0), 0, 100);
                    if (looksComplete)
                        pct = 100;

                    // In a late phase with zero received bytes but a known total, completed size
                    // is set to the total so the bar reads full. Speed is zeroed, and only
                    // "complete" switches the state to Completed.
                    ollamaProgress.Report(new OllamaDownloadInfo
                    {
                        ProgressPercentage = pct,
                        // 下载/解压/入库阶段显示「正在…」，不要用旧标记显示「已…成功」
                        StatusMessage = looksComplete
                            ? (string.IsNullOrWhiteSpace(p.Message) ? "正在安装模型…" : p.Message!)
                            : CdnAcquireProgressFormatter.FormatUi(p),
                        TotalSize = p.TotalBytes ?? 0,
                        CompletedSize = looksComplete && p.BytesReceived <= 0 && (p.TotalBytes ?? 0) > 0
                            ? p.TotalBytes!.Value
                            : p.BytesReceived,
                        DownloadSpeed = looksComplete ? 0 : p.BytesPerSecond,
                        State = looksComplete && phase.Equals("complete", StringComparison.OrdinalIgnoreCase)
                            ? OllamaState.Completed
                            : OllamaState.Downloading
                    });
                });
                // Task.Run keeps the import off the UI thread. The outer await resumes on the UI
                // thread, and cdnProgress still posts to the UI thread because it was created
                // there.
                await Task.Run(async () =>
                    await _cdnModelImport.ImportFromCdnAsync(
                        ollamaName,
                        displayName,
                        cdnProgress,
                        cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(true);
                ollamaProgress.Report(new OllamaDownloadInfo
                {
                    ProgressPercentage = 100,
                    StatusMessage = "模型已安装完成",
                    State = OllamaState.Completed
                });
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation must reach DownloadModel_Click so it is handled as a pause or
                // cancel, not as a CDN failure that offers fallback.
                throw;
            }
            catch (Exception ex)
            {
                // omni / 仅 CDN 项：禁止 Ollama 回退
                if (IsCdnOnlyRecommended(ollamaName) || (model?.PreferCdnOnly ?? false))
                {
                    // CDN-only names and models marked PreferCdnOnly fail here with no fallback
                    // offer.
                    progressWindow.ShowFailed($"「{displayName}」仅支持 CDN 分发（非 Ollama 官方库），下载失败：\n{ex.Message}");
                    return false;
                }

                var msg =
                    $"通过 CDN 下载「{displayName}」失败：\n{ex.Message}\n\n" +
                    "是否改用 Ollama 官方源拉取？（可能更慢，且依赖外网）\n\n" +
                    "选择「否」将取消本次下载。";
                // Only an explicit Yes falls through to the service download; closing the dialog
                // counts as No.
                if (MessageBox.Show(msg, "CDN 下载失败", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    progressWindow.ShowFailed("已取消（未回退 Ollama）");
                    return false;
                }
            }
        }

        // Reached when there is no CDN importer, or when the user accepted fallback; the service
        // gets the display name, not ollamaName.
        return await _modelManagementService.DownloadModelAsync(displayName, ollamaProgress, cancellationToken)
            .ConfigureAwait(true);
    }

    /// <summary>无 Ollama 对应 tag，须只吃 CDN（UAR）。</summary>
    private static bool IsCdnOnlyRecommended(string ollamaName)
    {
        // Besides image-generation names, this one named model is also treated as CDN-only.
        if (string.Equals(ollamaName, "qwen2.5-omni:3b", StringComparison.OrdinalIgnoreCase))
            return true;
        return ImageGenCatalogLike(ollamaName);
    }

    /// <summary>
    /// Example: "image.sdxl" and "runtime.image-gen" match, "my-qwen-image-v2" matches via
    /// Contains, and a blank name never matches.
    /// </summary>
    private static bool ImageGenCatalogLike(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        (name.StartsWith("image.", StringComparison.OrdinalIgnoreCase) ||
         name.Equals("runtime.image-gen", StringComparison.OrdinalIgnoreCase) ||
         name.Contains("qwen-image", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 显示模型详情按钮点击事件
    /// </summary>
    private void ShowModelDetails_Click(object sender, RoutedEventArgs e)
    {
        // This lookup is exact and case-sensitive, unlike the case-insensitive lookup used for
        // downloads.
        if (sender is Button { Tag: string modelName })
        {
            try
            {
                // 显示模型详情
                var model = _recommendedModels.FirstOrDefault(m => m.Name == modelName);
                if (model != null)
                {
                    // Null Tags are shown as an empty list.
                    var details = $"模型名称: {model.Name}\n" +
                                   $"描述: {model.Description}\n" +
                                   $"大小: {model.Size}\n" +
                                   $"类型: {string.Join(", ", model.Tags ?? new List<string>())}\n" +
                                   $"已下载: {(model.IsDownloaded ? "是" : "否")}";

                    MessageBox.Show(details, $"模型详情 - {model.Name}", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"显示模型详情失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// 关闭按钮点击事件
     /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// 搜索框获得焦点事件
    /// </summary>
    private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Clears the placeholder only when it is the current text, so text the user typed is kept.
        if (sender is TextBox textBox && textBox.Text == "模型名称")
        {
            textBox.Text = "";
            textBox.Foreground = System.Windows.Media.Brushes.Black;
        }
    }

    /// <summary>
    /// 搜索框失去焦点事件
    /// </summary>
    private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Text that is only whitespace brings the placeholder back, and SearchModels_Click then
        // treats it as no term.
        if (sender is TextBox textBox && string.IsNullOrWhiteSpace(textBox.Text))
        {
            textBox.Text = "模型名称";
            textBox.Foreground = System.Windows.Media.Brushes.Gray;
        }
    }

    /// <summary>
    /// 判断是否为小模型（1GB以下）
    /// </summary>
    private bool IsSmallModel(ModelInfo model)
    {
        if (string.IsNullOrEmpty(model.Size))
            return false;

        // Example: "450 MB" is small, "0.8 GB" is small, and "1.5 GB" is not; the unit check is
        // case-sensitive.
        return model.Size.Contains("MB") ||
               (model.Size.Contains("GB") && model.Size.StartsWith("0."));
    }

    /// <summary>
    /// 判断是否为中等模型（1GB-7GB）
    /// </summary>
    private bool IsMediumModel(ModelInfo model)
    {
        if (string.IsNullOrEmpty(model.Size))
            return false;

        // Strips "GB" and parses the rest with the current culture: "3.8 GB" becomes 3.8, which is
        // inside 1 to 7 inclusive. Any extra text makes the parse fail, so that size matches no
        // band.
        return !model.Size.Contains("MB") &&
               model.Size.Contains("GB") &&
               double.TryParse(model.Size.Replace("GB", "").Trim(), out double size) &&
               size >= 1.0 && size <= 7.0;
    }

    /// <summary>
    /// 判断是否为大模型（7GB-30GB）
    /// </summary>
    private bool IsLargeModel(ModelInfo model)
    {
        if (string.IsNullOrEmpty(model.Size))
            return false;

        // Exactly 7 counts as medium and exactly 30 as large, so the bands don't overlap.
        return !model.Size.Contains("MB") &&
               model.Size.Contains("GB") &&
               double.TryParse(model.Size.Replace("GB", "").Trim(), out double size) &&
               size > 7.0 && size <= 30.0;
    }

    /// <summary>
    /// 判断是否为超大型模型（30GB以上）
    /// </summary>
    private bool IsExtraLargeModel(ModelInfo model)
    {
        if (string.IsNullOrEmpty(model.Size))
            return false;

        // Only sizes strictly above 30 GB qualify.
        return !model.Size.Contains("MB") &&
               model.Size.Contains("GB") &&
               double.TryParse(model.Size.Replace("GB", "").Trim(), out double size) &&
               size > 30.0;
    }

    /// <summary>
    /// 设置加载状态
    /// </summary>
    private void SetLoadingState(bool isLoading, string message)
    {
        // The only place these fields are written; the status line is updated directly from the
        // message.
        _isLoading = isLoading;
        _statusMessage = message;

        // 更新UI状态
        StatusText.Text = message;
    }
}
