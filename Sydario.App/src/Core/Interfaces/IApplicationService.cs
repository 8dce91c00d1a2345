using Sydario.App.Core.Models;
using Sydario.App.Services;

namespace Sydario.App.Core.Interfaces
{
    /// <summary>
    /// 应用服务接口
    /// 负责应用级别的服务管理和业务逻辑
    /// </summary>
    public interface IApplicationService
    {
        /// <summary>
        /// 初始化应用程序服务
        /// </summary>
        /// <param name="logCallback">日志回调函数</param>
        /// <returns>初始化结果</returns>
        Task<bool> InitializeAsync(Action<string>? logCallback = null);

        /// <summary>
        /// 启动所有应用服务
        /// </summary>
        /// <param name="logCallback">日志回调函数</param>
        /// <returns>启动结果</returns>
        Task<bool> StartAllServicesAsync(Action<string>? logCallback = null);

        /// <summary>
        /// 停止所有应用服务
        /// </summary>
        /// <param name="logCallback">日志回调函数</param>
        /// <returns>停止结果</returns>
        Task<bool> StopAllServicesAsync(Action<string>? logCallback = null);

        /// <summary>
        /// 刷新所有服务状态
        /// </summary>
        Task RefreshServiceStatusesAsync();

        /// <summary>
        /// 获取应用程序状态
        /// </summary>
        /// <returns>应用程序状态</returns>
        ApplicationStatus GetApplicationStatus();

        /// <summary>
        /// 检查是否可以启动Evolux业务
        /// </summary>
        /// <returns>是否可以启动</returns>
        bool CanLaunchSydario();
    }
}
