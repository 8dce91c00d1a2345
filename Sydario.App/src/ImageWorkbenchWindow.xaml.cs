/*
 * Runs a WPF window that submits either a text-to-image job or an image-edit job to the injected
 * image generation service; the constructor flag picks the mode once. On load, after reference
 * images change and after a runtime download, RefreshReadinessAsync reads readiness, fills the
 * model list, sets the banner text and decides whether Generate is enabled. Generate submits a
 * request, stores the job id and starts PollAsync, which reads the job every 400 ms and pushes
 * stage and progress to the UI thread until the job reaches a terminal status. A succeeded job's
 * first output becomes the preview, which Copy and Save then read, while Cancel and window closing
 * act on the stored job id and poll token.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Sydario.App.ImageGen;
using Sydario.AssetDistribution.Models;
using Sydario.App.Utils;
using Microsoft.Extensions.DependencyInjection;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App;

public partial class ImageWorkbenchWindow : Window
{
    /// <summary>
    /// Fixed at construction; selects titles, model list, readiness flags, request kind and log
    /// labels.
    /// </summary>
    private readonly bool _editMode;
    private readonly IImageGenerationService _svc;
    private readonly IWslContainerdLogger? _log;
    /// <summary>
    /// Id of the latest submitted job, read on every poll pass and by Cancel_Click.
    /// </summary>
    private Guid? _jobId;
    /// <summary>
    /// Stops the running poll loop; it is replaced on each submit and cancelled on close.
    /// </summary>
    private CancellationTokenSource? _pollCts;

    public ImageWorkbenchWindow(bool editMode)
    {
        _editMode = editMode;
        InitializeComponent();
        Title = editMode ? "图片编辑" : "图片生成";
        HeaderTitle.Text = Title;
        EditOnlyPanel.Visibility = editMode ? Visibility.Visible : Visibility.Collapsed;
        SourceImages = new ObservableCollection<string>();
        SourceList.ItemsSource = SourceImages;
        // Services come from the running App instance, so constructing the window before that App
        // exists throws.
        if (Application.Current is not App app)
        {
            throw new InvalidOperationException("App 未就绪");
        }
        _svc = app.Services.GetRequiredService<IImageGenerationService>();
        // The logger is optional and may be null, unlike the required generation service, so every
        // log call is null-conditional.
        _log = app.Services.GetService<IWslContainerdLogger>();
        _log?.LogInformation("[ImageGen] 打开工作台 mode={0}", editMode ? "edit" : "t2i");
        // Readiness is deferred to Loaded so the controls it fills are already built.
        Loaded += async (_, _) => await RefreshReadinessAsync();
        Closed += (_, _) =>
        {
            // Cancelling here makes the poll loop exit at its next check or delay instead of
            // updating a closed window.
            _pollCts?.Cancel();
            _log?.LogInformation("[ImageGen] 关闭工作台 mode={0}", _editMode ? "edit" : "t2i");
        };
    }

    /// <summary>
    /// Reference image paths for edit mode, bound to SourceList; AddImage_Click caps the list at
    /// four and skips duplicates.
    /// </summary>
    public ObservableCollection<string> SourceImages { get; }

    private async Task RefreshReadinessAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the control updates
        // below require.
        var r = await _svc.GetReadinessAsync().ConfigureAwait(true);
        var models = _editMode ? _svc.ListInstalledEditModels() : _svc.ListInstalledGenModels();
        ModelCombo.ItemsSource = models.Select(m => m.Item1).ToList();
        var boundId = _editMode ? r.ImageEditModelId : r.ImageGenModelId;
        // The model bound in settings is preselected if installed; otherwise the first entry is
        // chosen, and with no installed models nothing is selected.
        if (!string.IsNullOrWhiteSpace(boundId) && ModelCombo.Items.Contains(boundId))
        {
            ModelCombo.SelectedItem = boundId;
        }
        else if (ModelCombo.Items.Count > 0)
        {
            ModelCombo.SelectedIndex = 0;
        }

        var modelOk = _editMode ? r.ImageEditModelReady : r.ImageGenModelReady;
        string? problem = null;
        // Problems are checked in priority order (model, then runtime, then an edit with no
        // references), and only the first one is shown.
        if (!modelOk)
        {
            problem = _editMode
                ? "尚未下载或配置图片编辑模型。请先到设置 → 模型管理下载并设为默认。"
                : "尚未下载或配置图片生成模型。请先到设置 → 模型管理下载并设为默认。";
        }
        else if (!r.RuntimeReady)
        {
            problem = "生图引擎尚未安装。请点击下方按钮下载运行时（走 OSS，不进安装包）。";
        }
        else if (_editMode && SourceImages.Count == 0)
        {
            problem = "请先添加至少 1 张参考图。";
        }

        if (string.IsNullOrWhiteSpace(problem))
        {
            BannerBorder.Visibility = Visibility.Collapsed;
            GenerateButton.IsEnabled = true;
        }
        else
        {
            BannerText.Text = problem;
            BannerBorder.Visibility = Visibility.Visible;
            // Each problem case above makes one of these three conditions false, so Generate ends
            // up disabled whenever the banner is visible.
            GenerateButton.IsEnabled = modelOk && r.RuntimeReady && (!_editMode || SourceImages.Count > 0);
        }

        // Each remedy button is shown only while its own condition is unmet.
        DownloadRuntimeButton.Visibility = r.RuntimeReady ? Visibility.Collapsed : Visibility.Visible;
        OpenModelsButton.Visibility = modelOk ? Visibility.Collapsed : Visibility.Visible;
        LightningHint.Text = r.AccelerationReady
            ? "加速资源已就绪（设置中开启后生成将优先 4 步）。"
            : "加速（Lightning）为可选项，在设置 → 图片生成中下载。";
        _log?.LogInformation("[ImageGen] 就绪检查 mode={0} modelOk={1} runtime={2} accel={3} models={4} bound={5}",
            _editMode ? "edit" : "t2i", modelOk, r.RuntimeReady, r.AccelerationReady, models.Count, boundId ?? "-");
    }

    private async void GenerateButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimming, plus mapping null to empty, rejects whitespace-only prompts before anything is
        // submitted.
        var prompt = PromptBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(prompt))
        {
            MessageBox.Show(this, "请输入提示词（将原样送入模型，不会经对话改写）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Generate stays disabled until submission fails or the poll loop sees a terminal status.
        GenerateButton.IsEnabled = false;
        StatusText.Text = "正在提交…";
        var model = ModelCombo.SelectedItem as string;
        // The aspect ratio is the selected item's text, falling back to "1:1" when nothing is
        // selected.
        var aspect = (AspectCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1:1";
        _log?.LogInformation("[ImageGen] 工作台点击生成 mode={0} model={1} aspect={2} sources={3} promptLen={4}",
            _editMode ? "edit" : "t2i", model ?? "-", aspect, SourceImages.Count, prompt.Length);
        try
        {
            var job = await _svc.SubmitAsync(new ImageGenSubmitRequest
            {
                Kind = _editMode ? ImageGenJobKind.Edit : ImageGenJobKind.TextToImage,
                Prompt = prompt,
                ModelId = model,
                AspectRatio = aspect,
                SourceImagePaths = SourceImages.ToList()
            }).ConfigureAwait(true);
            _jobId = job.Id;
            // Any earlier loop is cancelled first, so only one loop follows the latest job.
            _pollCts?.Cancel();
            _pollCts = new CancellationTokenSource();
            // Fire-and-forget: the loop runs independently and the click handler returns.
            _ = PollAsync(_pollCts.Token);
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "[ImageGen] 工作台提交失败");
            StatusText.Text = ex.Message;
            GenerateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the job with synchronous GetJob calls and routes every control update through
    /// Dispatcher. It exits when the id is null, the job is not found, the status is terminal, or
    /// cancellation interrupts the delay.
    /// </summary>
    private async Task PollAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_jobId == null) break;
            var id = _jobId.Value;
            var job = _svc.GetJob(id);
            if (job == null) break;
            await Dispatcher.InvokeAsync(() =>
            {
                StatusText.Text = $"{job.Stage}  {job.ProgressPct}%";
                JobProgress.Value = job.ProgressPct;
                // A preview is shown only on success with at least one output, and only the first
                // path is used.
                if (job.Status == ImageGenJobStatus.Succeeded && job.OutputPaths.Count > 0)
                {
                    TryShowPreview(job.OutputPaths[0]);
                }
                if (job.Status is ImageGenJobStatus.Succeeded or ImageGenJobStatus.Failed or ImageGenJobStatus.Cancelled)
                {
                    GenerateButton.IsEnabled = true;
                    if (job.Status == ImageGenJobStatus.Failed)
                    {
                        // On failure, the progress text is replaced by the job's error or a
                        // generic fallback.
                        StatusText.Text = job.Error ?? "失败";
                        // The "N" format has no hyphens, so the first 8 characters are plain hex.
                        _log?.LogError("[ImageGen] 工作台任务失败 id={0}: {1}", id.ToString("N")[..8], job.Error ?? "");
                    }
                    else if (job.Status == ImageGenJobStatus.Succeeded)
                    {
                        _log?.LogInformation("[ImageGen] 工作台任务成功 id={0}", id.ToString("N")[..8]);
                    }
                }
            });
            // The terminal check is repeated outside the dispatcher call so the loop exits right
            // after the final UI update.
            if (job.Status is ImageGenJobStatus.Succeeded or ImageGenJobStatus.Failed or ImageGenJobStatus.Cancelled) break;
            // UI work already goes through Dispatcher, so ConfigureAwait(false) is harmless here.
            // A cancelled delay throws, and the catch ends the loop.
            try { await Task.Delay(400, ct).ConfigureAwait(false); } catch { break; }
        }
    }

    private void TryShowPreview(string path)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad decodes the whole image at EndInit, so the file is not kept open afterwards.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            // Uri parsing or decoding errors are caught below and logged as a warning, and the
            // previous preview stays in place.
            bi.UriSource = new Uri(path);
            bi.EndInit();
            PreviewImage.Source = bi;
        }
        catch (Exception ex)
        {
            _log?.LogWarning("[ImageGen] 预览失败: {0}", ex.Message);
        }
    }

    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图片|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var f in dlg.FileNames)
        {
            // At most four references are kept. For example, with 3 present and 3 chosen, only the
            // first new non-duplicate file is added.
            if (SourceImages.Count >= 4) break;
            if (!SourceImages.Contains(f)) SourceImages.Add(f);
        }
        _log?.LogInformation("[ImageGen] 添加参考图 count={0}", SourceImages.Count);
        // The source count feeds the edit-mode banner and the Generate state, so readiness is
        // recomputed.
        _ = RefreshReadinessAsync();
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        if (SourceList.SelectedItem is string s) SourceImages.Remove(s);
        _ = RefreshReadinessAsync();
    }

    private void OpenModels_Click(object sender, RoutedEventArgs e)
    {
        // The owning workspace window is preferred; otherwise the first open WorkspaceWindow is
        // used, and with none open the click does nothing.
        if (Owner is WorkspaceWindow ws)
        {
            ws.OpenModelManagementWindow();
        }
        else
        {
            var w = Application.Current.Windows.OfType<WorkspaceWindow>().FirstOrDefault();
            w?.OpenModelManagementWindow();
        }
    }

    private async void DownloadRuntime_Click(object sender, RoutedEventArgs e)
    {
        DownloadRuntimeButton.IsEnabled = false;
        StatusText.Text = "正在下载生图运行时…";
        _log?.LogInformation("[ImageGen] 工作台触发下载 runtime.image-gen");
        try
        {
            // A Progress<T> created on the UI thread posts its callbacks there, so StatusText can
            // be set directly.
            var progress = new Progress<AcquireProgress>(p => StatusText.Text = CdnAcquireProgressFormatter.FormatUi(p));
            // CancellationToken.None means this window offers no way to stop the download.
            await _svc.EnsurePackageAsync("runtime.image-gen", progress, System.Threading.CancellationToken.None).ConfigureAwait(true);
            _log?.LogInformation("[ImageGen] 工作台 runtime 下载完成");
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "[ImageGen] 工作台 runtime 下载失败");
            StatusText.Text = "下载失败：" + ex.Message;
        }
        // Re-enabled after both success and failure; the readiness refresh then hides the button
        // if the runtime is now present.
        DownloadRuntimeButton.IsEnabled = true;
        await RefreshReadinessAsync();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copying does nothing until a preview bitmap exists.
        if (PreviewImage.Source is BitmapSource bs)
        {
            Clipboard.SetImage(bs);
            StatusText.Text = "已复制到剪贴板";
            _log?.LogInformation("[ImageGen] 已复制图片到剪贴板");
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (PreviewImage.Source == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PNG|*.png", FileName = "sydario-image.png" };
        if (dlg.ShowDialog(this) != true) return;
        // The preview is re-encoded as PNG, whatever format the job produced.
        if (PreviewImage.Source is BitmapSource bs)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bs));
            // File.Create overwrites an existing file, and the stream is disposed when the block
            // ends.
            using var stream = System.IO.File.Create(dlg.FileName);
            encoder.Save(stream);
            StatusText.Text = "已保存";
            _log?.LogInformation("[ImageGen] 已保存到 {0}", dlg.FileName);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_jobId.HasValue)
        {
            // This only requests cancellation. The poll loop keeps running and re-enables Generate
            // when it reads a terminal status.
            _svc.TryCancel(_jobId.Value);
            _log?.LogInformation("[ImageGen] 工作台取消 id={0}", _jobId.Value.ToString("N")[..8]);
        }
    }
}
