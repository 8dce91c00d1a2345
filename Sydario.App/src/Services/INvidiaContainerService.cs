namespace Sydario.App.Services
{
    /// <summary>
    /// nvidia-container-toolkit服务接口
    /// 负责GPU容器化支持的管理
    /// </summary>
    public interface INvidiaContainerService
    {
        /// <summary>
        /// 检查nvidia-container-toolkit是否已安装
        /// </summary>
        /// <returns>是否已安装</returns>
        Task<bool> IsNvidiaContainerToolkitInstalledAsync();
        
        /// <summary>
        /// 获取nvidia-container-toolkit版本
        /// </summary>
        /// <returns>nvidia-container-toolkit版本信息</returns>
        Task<string> GetNvidiaContainerToolkitVersionAsync();
        
        /// <summary>
        /// 检查nvidia-container-toolkit是否正在运行
        /// </summary>
        /// <returns>是否正在运行</returns>
        Task<bool> IsNvidiaContainerToolkitRunningAsync();
        
        /// <summary>
        /// 获取nvidia-container-toolkit服务状态
        /// </summary>
        /// <returns>服务状态</returns>
        Task<string> GetNvidiaContainerToolkitStatusAsync();
        
        /// <summary>
        /// 安装nvidia-container-toolkit
        /// </summary>
        /// <param name="progressCallback">进度回调</param>
        /// <returns>安装是否成功</returns>
        Task<bool> InstallNvidiaContainerToolkitAsync(Action<string, int>? progressCallback = null);
    }
}
