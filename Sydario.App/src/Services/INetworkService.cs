namespace Sydario.App.Services
{
    /// <summary>
    /// 网络服务接口
    /// 负责网络相关操作的抽象
    /// </summary>
    public interface INetworkService
    {
        /// <summary>
        /// 检查网络连接是否可用
        /// </summary>
        /// <returns>网络连接状态</returns>
        Task<bool> IsNetworkAvailableAsync();
        
        /// <summary>
        /// 获取网络连接信息
        /// </summary>
        /// <returns>网络连接信息</returns>
        Task<string> GetNetworkInfoAsync();
        
        /// <summary>
        /// 检查是否可以访问互联网
        /// </summary>
        /// <returns>是否可以访问互联网</returns>
        Task<bool> CanReachInternetAsync();
        
        /// <summary>
        /// 获取本地IP地址
        /// </summary>
        /// <returns>本地IP地址</returns>
        Task<string> GetLocalIpAddressAsync();
        
        /// <summary>
        /// 获取网络连接速度信息
        /// </summary>
        /// <returns>网络连接速度信息</returns>
        Task<string> GetNetworkSpeedAsync();
        
        /// <summary>
        /// 检查端口是否可用
        /// </summary>
        /// <param name="port">端口号</param>
        /// <returns>端口是否可用</returns>
        Task<bool> IsPortAvailableAsync(int port);
    }
}
