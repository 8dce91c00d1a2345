namespace Sydario.App.Services
{
    /// <summary>
    /// GPU服务接口
    /// 负责GPU相关操作的抽象
    /// </summary>
    public interface IGpuService
    {
        /// <summary>
        /// 检查GPU是否支持
        /// </summary>
        /// <returns>是否支持GPU</returns>
        Task<bool> IsGpuAvailableAsync();
        
        /// <summary>
        /// 获取GPU信息
        /// </summary>
        /// <returns>GPU信息</returns>
        Task<string> GetGpuInfoAsync();
        
        /// <summary>
        /// 获取GPU内存信息
        /// </summary>
        /// <returns>GPU内存信息</returns>
        Task<string> GetGpuMemoryInfoAsync();
        
        /// <summary>
        /// 获取GPU驱动版本
        /// </summary>
        /// <returns>GPU驱动版本</returns>
        Task<string> GetGpuDriverVersionAsync();
        
        /// <summary>
        /// 检查GPU是否可用于AI计算
        /// </summary>
        /// <returns>GPU是否可用于AI计算</returns>
        Task<bool> IsGpuHealthyAsync();
    }
}
