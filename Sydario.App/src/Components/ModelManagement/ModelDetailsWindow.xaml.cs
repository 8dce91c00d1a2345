/*
 * Shows one model's details in a window and lets the user edit its capability tags. The model is
 * looked up by name or Ollama name in the data service, and a stored configuration is found the
 * same way through optional services taken from the app's service provider. Each displayed field
 * comes from the configuration first, then the model record, then a fixed fallback. Tag editing
 * follows a fixed sequence: Edit enables the allowed checkboxes, and Confirm rebuilds the tag
 * list, saves the configuration, and then clears any slot default bindings that pointed at this
 * model through a removed tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Sydario.ModelManagement.Models;
using Sydario.ModelManagement.Interfaces;

namespace Sydario.App.Components.ModelManagement;

/// <summary>
/// 模型详情窗口
/// </summary>
public partial class ModelDetailsWindow : System.Windows.Window
{
    /// <summary>
    /// Required service, used for the model lookup and for fetching descriptions.
    /// </summary>
    private readonly IModelManagementDataService _modelManagementService;
    /// <summary>
    /// Optional; when null, tags cannot be edited or saved.
    /// </summary>
    private readonly IModelConfigurationService? _configurationService;
    private readonly IUserPreferencesService? _preferencesService;
    /// <summary>
    /// Name the window was opened with, never null; every lookup matches against it
    /// case-insensitively.
    /// </summary>
    private readonly string _modelKey;

    /// <summary>
    /// Configuration found during loading; tag editing and saving require it to be non-null.
    /// </summary>
    private ModelConfiguration? _config;
    /// <summary>
    /// Set by SetTagsEditable to record whether the tag checkboxes are in edit mode.
    /// </summary>
    private bool _tagsEditing;

    /// <summary>
    /// 标签是否已保存更改。
    /// </summary>
    public bool TagsChanged { get; private set; }

    /// <summary>
    /// Stores the key, resolves the optional services, and defers loading to the Loaded event, so
    /// the named controls already exist when they are filled.
    /// </summary>
    public ModelDetailsWindow(string modelName, IModelManagementDataService modelManagementService)
    {
        InitializeComponent();
        _modelKey = modelName ?? string.Empty;
        _modelManagementService = modelManagementService;

        // Services are resolved only when the running application is the App type; any failure
        // leaves both null, which turns tag editing off rather than failing construction.
        try
        {
            if (System.Windows.Application.Current is App app)
            {
                _configurationService = app.Services.GetService<IModelConfigurationService>();
                _preferencesService = app.Services.GetService<IUserPreferencesService>();
            }
        }
        catch
        {
            _configurationService = null;
            _preferencesService = null;
        }

        Title = $"模型详情 - {modelName}";
        TitleText.Text = $"模型详情 - {modelName}";

        if (System.Windows.Application.Current.MainWindow != null)
            Owner = System.Windows.Application.Current.MainWindow;

        // The Loaded handler runs only once the window is shown; LoadModelDetailsAsync catches its
        // own errors and reports them in a message box.
        Loaded += async (_, _) => await LoadModelDetailsAsync();
    }

    /// <summary>
    /// Looks for the model in the full model list first, then among downloaded models, then finds
    /// the configuration by key or by the found model's names. It fills every field and finally
    /// resets the tag area to read-only.
    /// </summary>
    private async Task LoadModelDetailsAsync()
    {
        try
        {
            var models = await _modelManagementService.GetAllModelsAsync().ConfigureAwait(true);
            var model = models.FirstOrDefault(m =>
                string.Equals(m.OllamaName, _modelKey, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.Name, _modelKey, StringComparison.OrdinalIgnoreCase));

            if (model == null)
            {
                var downloaded = await _modelManagementService.GetDownloadedModelsAsync().ConfigureAwait(true);
                model = downloaded.FirstOrDefault(m =>
                    string.Equals(m.OllamaName, _modelKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(m.Name, _modelKey, StringComparison.OrdinalIgnoreCase));
            }

            // If the direct lookup by key fails, all configurations are scanned, including matches
            // on the found model's Name or OllamaName, in case the window was opened with a
            // different alias.
            if (_configurationService != null)
            {
                _config = await _configurationService.GetConfigurationAsync(_modelKey).ConfigureAwait(true);
                if (_config == null)
                {
                    var all = await _configurationService.GetAllConfigurationsAsync().ConfigureAwait(true);
                    _config = all.FirstOrDefault(c =>
                        string.Equals(c.OllamaName, _modelKey, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.Name, _modelKey, StringComparison.OrdinalIgnoreCase) ||
                        model != null && (
                            string.Equals(c.OllamaName, model.OllamaName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(c.Name, model.Name, StringComparison.OrdinalIgnoreCase)));
                }
            }

            // When neither source is found, placeholder values are shown and the tag controls are
            // left untouched.
            if (model == null && _config == null)
            {
                NameText.Text = _modelKey;
                OllamaNameText.Text = "—";
                SourceText.Text = "未知";
                SizeText.Text = "未知";
                StatusText.Text = "未知";
                PathText.Text = "未知";
                IntegrityText.Text = "未知";
                DescriptionText.Text = "模型信息不可用";
                return;
            }

            var displayName = _config?.Name ?? model?.Name ?? _modelKey;
            var ollamaName = _config?.OllamaName ?? model?.OllamaName ?? _modelKey;
            // Source precedence is a non-blank config Source, then model.Source, then a default.
            // For example, a downloaded model with no Source gives "unknown", and a missing or
            // undownloaded model gives "recommended".
            var source = !string.IsNullOrWhiteSpace(_config?.Source)
                ? _config!.Source
                : model?.Source ?? (model?.IsDownloaded == true ? "unknown" : "recommended");
            var sourceLabel = ModelSources.GetDisplayName(source);
            // Only imported models get the import kind appended in brackets, taken from the
            // configuration first and then from the model.
            if (string.Equals(source, "imported", StringComparison.OrdinalIgnoreCase))
                sourceLabel += "（" + ModelImportKinds.GetDisplayName(_config?.ImportKind ?? model?.ImportKind) + "）";

            NameText.Text = displayName;
            OllamaNameText.Text = ollamaName;
            SourceText.Text = sourceLabel;
            // A model size of "0 B" counts as missing, so the configuration's formatted file size
            // is shown instead. "未知" appears only when there is no configuration either.
            SizeText.Text = !string.IsNullOrWhiteSpace(model?.Size) && model.Size != "0 B"
                ? model.Size
                : _config != null ? _config.GetFormattedFileSize() : "未知";
            // A model counts as available either when it is marked downloaded or when the
            // configuration has a storage path.
            StatusText.Text = model?.IsDownloaded == true || (_config != null && !string.IsNullOrEmpty(_config.StoragePath))
                ? "已下载 / 可用"
                : "未下载";
            PathText.Text = !string.IsNullOrWhiteSpace(_config?.StoragePath)
                ? _config.StoragePath!
                : !string.IsNullOrWhiteSpace(model?.StoragePath) ? model!.StoragePath! : "Ollama 本地库";
            IntegrityText.Text = model?.Status ?? _config?.IntegrityStatus.ToString() ?? "未知";

            // The service is queried for a description only when neither the configuration nor the
            // model has a non-blank description.
            var desc =
                !string.IsNullOrWhiteSpace(_config?.Description)
                    ? _config.Description!
                    : !string.IsNullOrWhiteSpace(model?.Description)
                        ? model.Description!
                        : await _modelManagementService.GetModelDescriptionAsync(ollamaName).ConfigureAwait(true);

            DescriptionText.Text = desc;
            Title = $"模型详情 - {displayName}";
            TitleText.Text = $"模型详情 - {displayName}";

            // Configuration tags take precedence over model tags, and an empty list is used when
            // both are missing.
            var tags = _config?.Tags ?? model?.Tags ?? new List<string>();
            ApplyTagsToCheckboxes(tags);
            SetTagsEditable(false);
            UpdateTagsHint();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"加载模型详情失败: {ex.Message}", "错误",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The hint text depends on whether the configuration uses the recommended whitelist. That hint
    /// lists the resolved allowed tags by their display names, joined with "、".
    /// </summary>
    private void UpdateTagsHint()
    {
        if (_config?.UsesRecommendedTagWhitelist == true)
        {
            var allowed = string.Join("、",
                _config.ResolveAllowedTags().Select(ModelTags.GetDisplayName));
            TagsHintText.Text =
                $"推荐模型：仅可勾选「{allowed}」。白名单外的能力已禁用。text / assistant 等由系统保留。";
        }
        else
        {
            TagsHintText.Text =
                "导入/自定义模型：可自由勾选能力标签。标签影响更换列表过滤与槽位绑定。text / assistant 等由系统保留。";
        }
    }

    /// <summary>
    /// Matching is case-insensitive, so "Router" checks the router box. Tags with no checkbox are
    /// ignored here.
    /// </summary>
    private void ApplyTagsToCheckboxes(IEnumerable<string> tags)
    {
        var set = new HashSet<string>(tags ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        TagRouter.IsChecked = set.Contains("router");
        TagDeep.IsChecked = set.Contains("deep_reasoning");
        TagMultimodal.IsChecked = set.Contains("multimodal");
        TagImage.IsChecked = set.Contains("image");
        TagImageEdit.IsChecked = set.Contains("image_edit");
        TagCode.IsChecked = set.Contains("code");
    }

    /// <summary>
    /// With no configuration, every tag is disallowed. Non-whitelisted configurations allow the
    /// editable capability tags, and whitelisted ones allow only the resolved tag list.
    /// </summary>
    private bool IsTagAllowed(string tag)
    {
        if (_config == null)
            return false;

        if (!_config.UsesRecommendedTagWhitelist)
            return ModelTags.EditableCapabilityTags.Contains(tag, StringComparer.OrdinalIgnoreCase);

        return _config.ResolveAllowedTags().Contains(tag, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Disallowed boxes stay dimmed even outside edit mode, while allowed boxes are enabled only
    /// when editing.
    /// </summary>
    private void ApplyCheckboxEnablement(bool editing)
    {
        ApplyOne(TagRouter, "router");
        ApplyOne(TagDeep, "deep_reasoning");
        ApplyOne(TagMultimodal, "multimodal");
        ApplyOne(TagImage, "image");
        ApplyOne(TagImageEdit, "image_edit");
        // The code checkbox is always disabled and dimmed, and ConfirmTags_Click never reads it.
        TagCode.IsEnabled = false;
        TagCode.Opacity = 0.55;

        void ApplyOne(System.Windows.Controls.CheckBox box, string tag)
        {
            var allowed = IsTagAllowed(tag);
            box.IsEnabled = editing && allowed;
            box.Opacity = allowed ? 1.0 : 0.55;
            box.ToolTip = allowed ? null :
                _config?.UsesRecommendedTagWhitelist == true
                    ? "推荐模型固定能力范围，不可勾选此标签"
                    : "当前不可编辑";
        }
    }

    /// <summary>
    /// Switches between view and edit mode, swapping the Edit and Confirm buttons and setting the
    /// status line.
    /// </summary>
    private void SetTagsEditable(bool editing)
    {
        _tagsEditing = editing;
        ApplyCheckboxEnablement(editing);
        EditTagsButton.Visibility = editing ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        ConfirmTagsButton.Visibility = editing ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        TagsSaveStatus.Text = editing ? "编辑中：勾选后点击确认保存。" : string.Empty;
    }

    private void EditTags_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Editing requires both a configuration service and a loaded configuration; without them
        // the user gets a notice.
        if (_configurationService == null || _config == null)
        {
            System.Windows.MessageBox.Show("无法编辑：未找到可写的模型配置。", "提示",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        SetTagsEditable(true);
    }

    /// <summary>
    /// Async void because it is a UI event handler; all failures are caught and shown. The Confirm
    /// button stays disabled until the save finishes.
    /// </summary>
    private async void ConfirmTags_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_configurationService == null || _config == null)
            return;

        try
        {
            ConfirmTagsButton.IsEnabled = false;
            // Snapshot taken before any change, so removed tags can be computed for slot cleanup.
            var previousTags = _config.Tags.ToList();
            // Keeps system-reserved tags and any tag that is neither an editable capability tag
            // nor "code". The five checkbox tags are then added again from the current checkbox
            // state.
            var next = new List<string>(_config.Tags.Where(t =>
                ModelTags.IsSystemReserved(t) ||
                !ModelTags.EditableCapabilityTags.Contains(t, StringComparer.OrdinalIgnoreCase) &&
                !string.Equals(t, "code", StringComparison.OrdinalIgnoreCase)));

            void addIfAllowed(System.Windows.Controls.CheckBox box, string tag)
            {
                // A checked box whose tag is not allowed is skipped, so a stale checked state
                // cannot add a tag outside the whitelist.
                if (box.IsChecked == true && IsTagAllowed(tag))
                    next.Add(tag);
            }

            addIfAllowed(TagRouter, "router");
            addIfAllowed(TagDeep, "deep_reasoning");
            addIfAllowed(TagMultimodal, "multimodal");
            addIfAllowed(TagImage, "image");
            addIfAllowed(TagImageEdit, "image_edit");

            _config.Tags = next.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _config.ClampTagsToAllowed();
            _config.UpdatedAt = DateTime.UtcNow;

            // If the save reports failure, an error is shown and the window stays in edit mode.
            var ok = await _configurationService.SaveConfigurationAsync(_config).ConfigureAwait(true);
            if (!ok)
            {
                System.Windows.MessageBox.Show("保存标签失败。", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // Slot cleanup runs only after a successful save, so bindings are never cleared for
            // tags that were not actually saved.
            await ClearOrphanedSlotPreferencesAsync(previousTags, _config.Tags).ConfigureAwait(true);

            // Set only after a successful save, so callers can check it once the window closes.
            TagsChanged = true;
            ApplyTagsToCheckboxes(_config.Tags);
            SetTagsEditable(false);
            TagsSaveStatus.Text = "已保存。";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"保存标签失败: {ex.Message}", "错误",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            ConfirmTagsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// 移除标签后，若某槽位默认模型仍指向本模型，则清除该槽位默认（下载目录不受影响）。
    /// </summary>
    private async Task ClearOrphanedSlotPreferencesAsync(
        IReadOnlyList<string> previousTags,
        IReadOnlyList<string> nextTags)
    {
        // Does nothing without a preferences service or configuration, or when no tag was removed.
        // For example, previous [router, image] with next [image] gives removed {router}.
        if (_preferencesService == null || _config == null)
            return;

        var removed = previousTags.Where(t => !nextTags.Contains(t, StringComparer.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (removed.Count == 0)
            return;

        try
        {
            var prefs = await _preferencesService.GetUserPreferencesAsync().ConfigureAwait(true);
            // Slot bindings are compared against this configuration's OllamaName,
            // case-insensitively.
            var modelKey = _config.OllamaName;
            var changed = false;

            // Clears a slot only when its tag was removed and the binding names this model; blank
            // bindings and bindings to other models are left alone.
            void Clear(string tag, Func<string?> get, Action clear)
            {
                if (!removed.Contains(tag))
                    return;
                var current = get();
                if (string.IsNullOrWhiteSpace(current))
                    return;
                if (string.Equals(current, modelKey, StringComparison.OrdinalIgnoreCase))
                {
                    clear();
                    changed = true;
                }
            }

            Clear("router", () => prefs.DefaultRouterModelId, () => prefs.DefaultRouterModelId = null);
            Clear("deep_reasoning", () => prefs.DefaultDeepReasoningModelId, () => prefs.DefaultDeepReasoningModelId = null);
            Clear("multimodal", () => prefs.DefaultMultimodalModelId, () => prefs.DefaultMultimodalModelId = null);
            Clear("image", () => prefs.DefaultImageGenerationModelId, () => prefs.DefaultImageGenerationModelId = null);
            Clear("image_edit", () => prefs.DefaultImageEditModelId, () => prefs.DefaultImageEditModelId = null);

            // Preferences are written back only when at least one slot was actually cleared.
            if (changed)
            {
                await _preferencesService.SaveUserPreferencesAsync(prefs).ConfigureAwait(true);
                TagsSaveStatus.Text = "已保存（已清除不再匹配的槽位绑定）。";
            }
        }
        catch
        {
            // 槽位清理失败不阻断标签保存
        }
    }

    /// <summary>
    /// Closes the window; TagsChanged keeps whatever value the tag save left.
    /// </summary>
    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }
}
