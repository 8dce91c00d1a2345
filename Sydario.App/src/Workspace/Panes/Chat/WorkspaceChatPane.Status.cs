/*
 * Status and housekeeping helpers for the chat pane. A temporary loading row is inserted at the
 * top of ChatMessages and later found and removed by its element name. The header's routing-model
 * label is built from user preferences or trained-model services and handed to the host. Paging
 * state is reset so imported history can be reloaded, citation JSON is turned into a
 * knowledge-base jump, and UI telemetry is recorded. The file also holds thinking-round UI
 * transitions and small nested holder types. Work that touches ChatMessages or the host goes
 * through the Dispatcher.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Utils;
using Sydario.App.Services;
using WpfShapes = System.Windows.Shapes;
using WpfControls = System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Sydario.App.Workspace.Host;

namespace Sydario.App.Workspace.Panes.Chat;

/// <summary>
/// 工作台聊天面板。
/// </summary>
public partial class WorkspaceChatPane : UserControl
{
    // ==================== 通用加载指示器 ====================
    
    /// <summary>
    /// 显示加载指示器
    /// </summary>
    private void ShowLoadingIndicator(string message)
    {
        // Dispatcher.Invoke is synchronous, so a background caller waits until the row has been
        // inserted on the UI thread.
        Dispatcher.Invoke(() =>
        {
            try
            {
                // HideLoadingIndicator finds this row by the name "LoadingIndicator", so the two
                // methods must use the same string; alpha 200 of 255 makes the white background
                // mostly opaque.
                var loadingBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), // 白色背景
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(15),
                    Margin = new Thickness(0, 5, 0, 5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Name = "LoadingIndicator"
                };
                
                var stackPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                
                var textBlock = new TextBlock
                {
                    Text = $"📥 {message}",
                    FontSize = 12,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center
                };
                
                stackPanel.Children.Add(textBlock);
                loadingBorder.Child = stackPanel;
                
                // Index 0 puts the indicator above every existing message; calling this twice
                // inserts two indicators, and each HideLoadingIndicator call removes only one.
                ChatMessages.Children.Insert(0, loadingBorder);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a broken indicator never interrupts the
                // caller.
                StartupLogger.LogError(ex, "显示加载指示器失败");
            }
        });
    }
    
    /// <summary>
    /// 隐藏加载指示器
    /// </summary>
    private void HideLoadingIndicator()
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                // 查找并移除加载指示器
                for (int i = ChatMessages.Children.Count - 1; i >= 0; i--)
                {
                    // The scan runs from the end and stops at the first match, so when several
                    // indicators exist one call removes only the one with the highest index.
                    if (ChatMessages.Children[i] is Border border && border.Name == "LoadingIndicator")
                    {
                        ChatMessages.Children.RemoveAt(i);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                StartupLogger.LogError(ex, "隐藏加载指示器失败");
            }
        });
    }

    // ==================== 获取当前用户ID ====================
    
    /// <summary>
    /// 获取当前用户ID（统一为应用级稳定标识）
    /// </summary>
    private string GetCurrentUserId()
    {
        // Falls back to "default_user" when the current application is not App, the identity
        // service is not registered, or UserId is null.
        return (Application.Current as App)?.Services
            .GetService<ILocalUserIdentityService>()?.UserId
            ?? "default_user";
    }
    // ==================== 激活路由模型横幅状态刷新 ====================
    
    /// <summary>
    /// 刷新顶栏「路由模型」chip：当前激活模型名 + 决策置信度
    /// </summary>
    private async Task RefreshActiveRoutingModelStatusAsync()
    {
        try
        {
            // Without the App instance there are no services, so the chip keeps its current text.
            if (Application.Current is not App app)
                return;
            
            var sp = app.Services;
            var userId = GetCurrentUserId();
            
            string? routerId = null;
            var prefs = sp.GetService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>();
            if (prefs != null)
            {
                var settings = await prefs.GetUserPreferencesAsync();
                // The id is trimmed, and a blank or whitespace-only value counts as unset at the
                // next check.
                routerId = settings.DefaultRouterModelId?.Trim();
            }

            // An explicit default router takes priority, and the trained-model lookup below is
            // skipped entirely.
            if (!string.IsNullOrWhiteSpace(routerId))
            {
                var personalTag = "";
                var personalLora = sp.GetService<Sydario.ModelTraining.Personal.IPersonalLoraTrainingService>();
                if (personalLora != null)
                {
                    var artifacts = await personalLora.ListArtifactsAsync(userId);
                    // Artifacts match case-insensitively on OllamaModelName; for example, router
                    // "abc" matched with an empty EngineMode yields "路由模型: abc（个人）".
                    var matched = artifacts.FirstOrDefault(a =>
                        string.Equals(a.OllamaModelName, routerId, StringComparison.OrdinalIgnoreCase));
                    if (matched != null)
                        personalTag = string.IsNullOrWhiteSpace(matched.EngineMode) ? "（个人）" : $"（个人/{matched.EngineMode}）";
                }

                var labelOverride = $"路由模型: {routerId}{personalTag}";
                // The label is applied on the UI thread; when _host is null nothing is shown.
                await Dispatcher.InvokeAsync(() => _host?.SetActiveRoutingModelStatus(labelOverride));
                return;
            }
            
            var trainingService = sp.GetService<Sydario.ModelTraining.API.IModelTrainingService>();
            var inferenceService = sp.GetService<Sydario.ModelTraining.API.IModelInferenceService>();
            // If either service is missing, availability cannot be checked, so the generic Ollama
            // default label is used.
            if (trainingService == null || inferenceService == null)
            {
                await Dispatcher.InvokeAsync(() => _host?.SetActiveRoutingModelStatus("路由模型: Ollama 默认"));
                return;
            }
            
            var models = await trainingService.ListUserModelsAsync(userId);
            // Only active models of a routing type are considered; the highest Accuracy wins and
            // ties go to the latest LastUsedAt, e.g. 0.9 beats 0.8 regardless of use time.
            var activeRouting = models
                .Where(m => IsRoutingModelType(m) && m.IsActive)
                .OrderByDescending(m => m.Accuracy)
                .ThenByDescending(m => m.LastUsedAt)
                .FirstOrDefault();
            
            // Short-circuit evaluation means availability is queried only when a candidate exists.
            var activeReady = activeRouting != null
                && await inferenceService.IsModelAvailableAsync(activeRouting.Id);
            // P0 renders accuracy as a whole percentage (0.87 shows as about 87%); a candidate
            // that is not available is labelled as not deployed instead.
            var statusText = activeReady
                ? $"路由模型: {activeRouting!.ModelName} ({activeRouting.Accuracy:P0})"
                : activeRouting != null
                    ? $"路由模型: {activeRouting.ModelName}（未部署）"
                    : "路由模型: Ollama 默认";
            
            await Dispatcher.InvokeAsync(() => _host?.SetActiveRoutingModelStatus(statusText));
        }
        catch (Exception)
        {
            // 保持当前状态
        }
    }
    
    /// <summary>
    /// Four ModelType values count as routing models; every other type is ignored by the status
    /// lookup.
    /// </summary>
    private static bool IsRoutingModelType(Sydario.ModelTraining.API.UserTrainedModel model)
    {
        return model.ModelType switch
        {
            Sydario.ModelTraining.API.ModelType.RouterNetwork => true,
            Sydario.ModelTraining.API.ModelType.MoERouter => true,
            Sydario.ModelTraining.API.ModelType.ModalityClassifier => true,
            Sydario.ModelTraining.API.ModelType.ModelSelector => true,
            _ => false
        };
    }

    /// <summary>
    /// 直接导入迁移后：确保数据库已入库的会话与消息即时可见（无需重启）。
    /// 清空当前面板消息列表 → 将状态置零 → 再顺序拉取最新一页并渲染。
    /// </summary>
    public async Task ReloadConversationHistoryAfterImportAsync()
    {
        try
        {
            // The list is cleared on the UI thread before the paging fields are reset, so no old
            // message stays visible while the new page loads.
            await Dispatcher.InvokeAsync(() => ChatMessages.Children.Clear());
            // These fields are cleared together with the list, so no cursor, cached conversation
            // id or loading flag from the previous view carries into the following load.
            _oldestMessageId = null;
            _oldestMessageCreatedAt = null;
            _conversationIdCache = null;
            _hasMoreHistory = false;
            _isHistoryLoading = false;
            _lastRenderedMessageTime = null;

            await LoadConversationHistoryAsync();
        }
        catch (Exception ex)
        {
            // Errors are logged only; the pane stays empty rather than throwing to the import
            // caller.
            StartupLogger.LogError(ex, "导入后刷新对话历史失败");
        }
    }

    /// <summary>
    /// 回答关联原文后跳转打开知识库管理弹层；可选自动展开关联文档行。
    /// </summary>
    internal void OpenKnowledgeBaseManage(Guid? highlightDocumentId)
    {
        // Does nothing when no host is attached.
        _host?.OpenKnowledgeBaseManage(highlightDocumentId);
    }

    /// <summary>
    /// 解析 citations JSON（数组或单个对象）首个 document_id 后跳转知识库管理。
    /// </summary>
    internal bool TryOpenKnowledgeCitation(string citationsJsonOrDocumentId)
    {
        // Null or blank input returns false without attempting to parse.
        if (string.IsNullOrWhiteSpace(citationsJsonOrDocumentId))
            return false;
        try
        {
            // A bare GUID string opens that document directly and skips JSON parsing.
            if (Guid.TryParse(citationsJsonOrDocumentId, out var directDoc))
            {
                OpenKnowledgeBaseManage(directDoc);
                return true;
            }

            // Malformed JSON throws here and is swallowed by the catch, giving false.
            using var doc = System.Text.Json.JsonDocument.Parse(citationsJsonOrDocumentId);
            var root = doc.RootElement;
            // For an array, only the first element is read; if it lacks a valid document_id the
            // method returns false even when later elements have one.
            if (root.ValueKind == System.Text.Json.JsonValueKind.Array && root.GetArrayLength() > 0)
            {
                var first = root[0];
                // GetString throws when document_id is not a JSON string, and that also ends in
                // false through the catch.
                if (first.TryGetProperty("document_id", out var docEl)
                    && Guid.TryParse(docEl.GetString(), out var docId))
                {
                    OpenKnowledgeBaseManage(docId);
                    return true;
                }
            }
            else if (root.ValueKind == System.Text.Json.JsonValueKind.Object
                     && root.TryGetProperty("document_id", out var objDoc)
                     && Guid.TryParse(objDoc.GetString(), out var docFromObj))
            {
                OpenKnowledgeBaseManage(docFromObj);
                return true;
            }
        }
        catch
        {
        }
        // Reached for an empty array, other JSON kinds such as numbers, or an id that is not a
        // GUID.
        return false;
    }

    /// <summary>
    /// 记录 UI 交互事件（仅枚举/布尔/计数，不含用户输入文本；当前登录用户归属）。
    /// </summary>
    private void RecordUiInteraction(string action, object? payload)
    {
        try
        {
            // The hard cast throws if the application is not App; the catch below absorbs it, like
            // any store failure.
            var app = (App)System.Windows.Application.Current;
            var store = app.Services
                .GetService<Sydario.IntelligentRouting.Telemetry.IInteractionEventStore>();
            // When no event store is registered, the event is silently dropped.
            store?.Record(new Sydario.IntelligentRouting.Telemetry.InteractionEventRecord
            {
                UserId = GetCurrentUserId(),
                SessionId = _sessionId,
                Category = "ui",
                Action = action,
                Payload = payload
            });
        }
        catch { /* 观测失败永不影响主交互 */ }
    }

    /// <summary>重新开始一轮思考：清空思考区、重置进度行标记并显示占位，激活路由 UI。</summary>
    private void BeginThinkingRound()
    {
        // The order matters: the old thinking content is cleared, the progress flag is reset so a
        // new progress row can appear, then the placeholder is shown and routing UI turned on.
        ClearThinkingUi();
        _progressBubbleShown = false;
        ShowThinkingPlaceholder();
        SetRoutingUiActive(true, false);
    }

    /// <summary>追加内容已并入当前思考：清空思考区、关闭路由 UI 并提示。</summary>
    private void OnMergedIntoCurrentThinking()
    {
        // Unlike BeginThinkingRound, no placeholder is shown and routing UI is switched off before
        // the toast.
        ClearThinkingUi();
        SetRoutingUiActive(false, false);
        ShowActionToast("已并入当前思考", false);
    }

    /// <summary>关闭路由 UI 激活状态。</summary>
    private void DeactivateRoutingUi()
    {
        SetRoutingUiActive(false, false);
    }

    // ==================== 待发语音 / 消息级语音气泡 ====================

    /// <summary>输入条上已录好、尚未发送的语音条。</summary>
    private sealed class PendingAudioClip
    {
        /// <summary>
        /// Each clip gets its own Id when constructed, so two clips with the same file still
        /// differ.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public string FilePath { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty array, so WavBytes is never null unless explicitly initialised so.
        /// </summary>
        public byte[] WavBytes { get; init; } = Array.Empty<byte>();
        public int DurationMs { get; init; }
        /// <summary>ASR 转写文本；null=尚未成功转写</summary>
        public string? Transcript { get; set; }

    }

    /// <summary>待发送的消息引用。</summary>
    private sealed class PendingReference
    {
        public Guid MessageId { get; init; }
        public bool IsUser { get; init; }
        public string Content { get; init; } = string.Empty;
    }

    /// <summary>承载一行 UI 元素的可变引用。</summary>
    private sealed class RowHolder
    {
        /// <summary>
        /// A mutable holder lets code that shares the same instance set or replace the row after
        /// the holder was handed out.
        /// </summary>
        public FrameworkElement? Row { get; set; }
    }

    /// <summary>点踩时选中的标签与补充说明。</summary>
    private sealed class ThumbsDownChipPick
    {
        public string? ComplaintText { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add chip ids without a null check.
        /// </summary>
        public List<string> ChipIds { get; set; } = new List<string>();
    }

    /// <summary>含 CJK 统一汉字即返回 true。</summary>
    private static bool ContainsCjk(string text)
    {
        // Null text throws in the foreach; empty text returns false.
        foreach (var ch in text)
        {
            // Only the basic CJK Unified Ideographs range U+4E00–U+9FFF counts, so "abc中" is true
            // while kana, Hangul, extension ideographs and full-width punctuation alone give
            // false.
            if (ch >= '\u4E00' && ch <= '\u9FFF')
                return true;
        }
        return false;
    }

}
