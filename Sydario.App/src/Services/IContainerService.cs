using WslContainerd.Net;

namespace Sydario.App.Services
{
    /// <summary>
    /// 容器服务接口
    /// 负责containerd容器化服务的管理
    /// </summary>
    public interface IContainerService
    {
        /// <summary>
        /// 检查containerd是否正在运行
        /// </summary>
        /// <returns>containerd是否正在运行</returns>
        Task<bool> IsContainerdRunningAsync();
        
        /// <summary>
        /// 获取containerd版本
        /// </summary>
        /// <returns>containerd版本信息</returns>
        Task<string> GetContainerdVersionAsync();
        
        /// <summary>
        /// 启动containerd服务
        /// </summary>
        /// <param name="progressCallback">进度回调</param>
        /// <returns>启动是否成功</returns>
        Task<bool> StartContainerdAsync(Action<string, int>? progressCallback = null);
        
        /// <summary>
        /// 获取containerd服务日志
        /// </summary>
        /// <returns>日志内容</returns>
        Task<string> GetContainerdLogsAsync();
    }
}
