/*
 * Settings pane that lists the tools in the app's tool registry and offers a button to repair
 * local host ports through a connectivity guard. Both services are resolved from the App's service
 * provider on each use, so the pane still works when either is missing and shows a not-ready
 * message instead. The list is rebuilt on first load, each time the pane becomes visible, and on
 * the refresh button. Each registry entry becomes a display row with a friendly name, category
 * label and availability colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sydario.App.Services.HostConnectivity;
using Sydario.App.Utils;
using Sydario.IntelligentRouting.Tools;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App;

public partial class SystemInternalToolsPane
{
    public SystemInternalToolsPane()
    {
        InitializeComponent();
        // Refreshing here and on each visibility change lets tools registered after the first load
        // appear without pressing refresh.
        Loaded += delegate
        {
            RefreshToolsList();
        };
        IsVisibleChanged += delegate
        {
            if (IsVisible)
            {
                RefreshToolsList();
            }
        };
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshToolsList();
    }
    /// <summary>
    /// As an async void handler, any exception must be caught inside, which the try below does.
    /// </summary>
    private async void RepairHostPorts_Click(object sender, RoutedEventArgs e)
    {
        if (!(Application.Current is App app))
        {
            return;
        }
        IHostConnectivityGuard hostGuard = app.Services.GetService<IHostConnectivityGuard>();
        if (hostGuard == null)
        {
            HostPortsRepairStatusText.Text = "本机端口自愈服务未就绪。";
            return;
        }
        // Disabled for the whole repair so it cannot be started twice from this pane; finally
        // re-enables it on both success and failure.
        RepairHostPortsButton.IsEnabled = false;
        HostPortsRepairStatusText.Text = "正在检查并修复…";
        try
        {
            // Progress callbacks may come from another thread, so each message is queued to the UI
            // thread with BeginInvoke.
            var result = await hostGuard.RequestRepairAsync("settings system tools", delegate(string msg)
            {
                Dispatcher.BeginInvoke(() => HostPortsRepairStatusText.Text = msg);
            });
            // The final result message replaces whatever progress text was last shown.
            HostPortsRepairStatusText.Text = result.Message;
        }
        catch (Exception ex)
        {
            HostPortsRepairStatusText.Text = "修复失败: " + ex.Message;
        }
        finally
        {
            RepairHostPortsButton.IsEnabled = true;
        }
    }

    public void RefreshToolsList()
    {
        try
        {
            // If Application.Current is not the App type, nothing on the pane changes.
            if (Application.Current is App app)
            {
                IToolRegistry toolRegistry = app.Services.GetService<IToolRegistry>();
                if (toolRegistry == null)
                {
                    ToolsList.ItemsSource = null;
                    EmptyText.Text = "工具注册表未就绪。";
                    EmptyText.Visibility = Visibility.Visible;
                    ToolsCountText.Text = "共 0 个";
                    return;
                }
                // Sorted by Priority ascending, then by name ignoring case. For example, two
                // priority-1 tools named "b" and "A" list as A, b.
                List<ToolListItem> items = toolRegistry.GetAllTools().OrderBy(t => t.Priority).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(t =>
                    {
                        // Null or whitespace names become "", which FormatToolDisplayName turns
                        // into 未命名.
                        string toolName = (string.IsNullOrWhiteSpace(t.Name) ? "" : t.Name.Trim());
                        string displayName = FormatToolDisplayName(toolName);
                        return new ToolListItem
                        {
                            DisplayName = displayName,
                            ToolTip = ((string.IsNullOrEmpty(toolName) || string.Equals(displayName, toolName, StringComparison.Ordinal)) ? displayName : (displayName + "（" + toolName + "）")),
                            CategoryLabel = FormatToolCategory(t.Category),
                            AvailabilityLabel = (t.IsAvailable ? "可用" : "不可用"),
                            AvailabilityBrush = (t.IsAvailable ? new SolidColorBrush(Color.FromRgb(40, 167, 69)) : new SolidColorBrush(Color.FromRgb(153, 153, 153)))
                        };
                    }).ToList();
                ToolsList.ItemsSource = items;
                // The empty text is always reassigned, which clears a not-ready or failure message
                // from an earlier run; visibility alone decides whether it shows.
                EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                EmptyText.Text = "暂无已注册工具（服务可能仍在初始化）。";
                ToolsCountText.Text = $"共 {items.Count} 个";
            }
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "加载系统内部工具列表失败");
            EmptyText.Text = "加载失败: " + ex.Message;
            EmptyText.Visibility = Visibility.Visible;
            ToolsCountText.Text = "";
        }
    }

    /// <summary>
    /// Categories not listed here, including any added to the enum later, fall back to 其他.
    /// </summary>
    private static string FormatToolCategory(ToolCategory category)
    {
        return category switch
        {
            ToolCategory.ModelManagement => "模型",
            ToolCategory.SystemManagement => "系统",
            ToolCategory.Inference => "推理",
            ToolCategory.Memory => "记忆",
            ToolCategory.FileOperation => "文件",
            ToolCategory.Network => "网络",
            ToolCategory.Configuration => "配置",
            ToolCategory.Monitoring => "监控",
            _ => "其他",
        };
    }

    private static string FormatToolDisplayName(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return "未命名";
        }
        // Matching ignores case and surrounding spaces, so " Memory_Stats " maps to 记忆统计.
        switch (toolName.Trim().ToLowerInvariant())
        {
            case "conversation_recall":
                return "会话检索";
            case "memory_retrieval":
                return "长期记忆";
            case "knowledge_retrieval":
                return "知识库检索";
            case "memory_storage":
                return "记忆写入";
            case "memory_context_builder":
                return "智能上下文";
            case "memory_compression":
                return "记忆压缩";
            case "memory_stats":
                return "记忆统计";
            case "ollama_inference":
                return "AI 推理";
            case "system_datetime":
                return "系统时钟";
            case "date_resolve":
                return "日期解析";
            case "identity_rename":
                return "身份改名";
            case "model_management":
                return "模型管理";
            case "shell_command":
                return "指令执行";
            default:
                // Unknown names are shown as their trimmed raw form.
                return toolName.Trim();
        }
    }

    /// <summary>
    /// Row model bound by the tool list. AvailabilityBrush defaults to gray until a refresh sets
    /// it.
    /// </summary>
    private sealed class ToolListItem
    {
        public string DisplayName { get; set; } = "";

        public string ToolTip { get; set; } = "";

        public string CategoryLabel { get; set; } = "";

        public string AvailabilityLabel { get; set; } = "";

        public Brush AvailabilityBrush { get; set; } = Brushes.Gray;
    }
}
