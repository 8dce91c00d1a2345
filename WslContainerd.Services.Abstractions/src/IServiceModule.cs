using System;
using System.Threading.Tasks;

namespace WslContainerd.Services.Abstractions
{
    /// <summary>
    /// 服务模块接口
    /// </summary>
    public interface IServiceModule
    {
        /// <summary>
        /// 服务名称
        /// </summary>
        string ServiceName { get; }

        /// <summary>
        /// 显示名称
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// 检查服务是否正在运行
        /// </summary>
        /// <returns>是否正在运行</returns>
        Task<bool> IsRunningAsync();

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="logCallback">日志回调函数</param>
        /// <returns>是否启动成功</returns>
        Task<bool> StartAsync(Action<string> logCallback = null);

        /// <summary>
        /// 停止服务
        /// </summary>
        /// <returns>是否停止成功</returns>
        Task<bool> StopAsync();

        /// <summary>
        /// 获取服务状态
        /// </summary>
        /// <returns>服务状态</returns>
        Task<ServiceStatus> GetStatusAsync();

        /// <summary>
        /// 检查服务是否可以连接
        /// </summary>
        /// <returns>是否可以连接</returns>
        Task<bool> TestConnectionAsync();

        /// <summary>
        /// 获取服务版本信息
        /// </summary>
        /// <returns>版本信息</returns>
        Task<string> GetVersionAsync();

        /// <summary>
        /// 获取服务详细信息
        /// </summary>
        /// <returns>服务详细信息</returns>
        Task<string> GetServiceInfoAsync();
    }
}
