using System.Collections.Generic;
using Sydario.App.Models;

namespace Sydario.App.Core.Models;

/// <summary>
/// 应用程序状态模型
/// </summary>
public class ApplicationStatus
{
    /// <summary>
    /// 是否已初始化
    /// </summary>
    public bool IsInitialized { get; set; }

    /// <summary>
    /// 是否可以启动Evolux
    /// </summary>
    public bool CanLaunchSydario { get; set; }

    /// <summary>
    /// 整体状态描述
    /// </summary>
    public string OverallStatus { get; set; } = "准备就绪";

    /// <summary>
    /// 服务状态列表
    /// </summary>
    public List<ServiceStatus> ServiceStatuses { get; set; } = new();

    /// <summary>
    /// 进度值 (0-100)
    /// </summary>
    public int ProgressValue { get; set; }

    /// <summary>
    /// 是否显示进度条
    /// </summary>
    public bool ShowProgress { get; set; }

    /// <summary>
    /// 进度文本
    /// </summary>
    public string ProgressText { get; set; } = "";

    /// <summary>
    /// 是否为开发者模式
    /// </summary>
    public bool IsDevelopmentMode { get; set; } = true;
}
