using Sydario.App.Models;

namespace Sydario.App.Core.Interfaces
{
    /// <summary>
    /// 服务编排器接口
    /// 负责Evolux系统服务的启动和管理
    /// </summary>
    public interface IServiceOrchestrator
    {
        /// <summary>
        /// 初始化基础服务（WSL2基础环境）
        /// </summary>
        /// <param name="logCallback">日志回调函数</param>
        /// <returns>初始化是否成功</returns>
        Task<bool> InitializeInfrastructureServicesAsync(Action<string>? logCallback = null);
        
        /// <summary>
        /// 初始化容器运行时（containerd+PostgreSQL+Milvus）
        /// </summary>
        /// <param name="logCallback">日志回调函数</param>
        /// <returns>初始化是否成功</returns>
        Task<bool> InitializeContainerRuntimeAsync(Action<string>? logCallback = null);
        
        /// <summary>
        /// 启动容器化服务（containerd）
        /// </summary>
        /// <param name="logCallback">日志回调函数</param>
        /// <returns>启动是否成功</returns>
        Task<bool> StartContainerServicesAsync(Action<string>? logCallback = null);
        
        /// <summary>
        /// 更新所有服务状态
        /// </summary>
        Task UpdateServiceStatusesAsync();
        
        /// <summary>
        /// 获取服务状态
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        /// <returns>服务状态</returns>
        ServiceStatus? GetServiceStatus(string serviceName);
        
        /// <summary>
        /// 获取所有服务状态
        /// </summary>
        /// <returns>所有服务状态</returns>
        IEnumerable<ServiceStatus> GetAllServiceStatuses();
    }
}
