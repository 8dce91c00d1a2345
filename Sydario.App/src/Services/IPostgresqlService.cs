using WslContainerd.PostgreSQL;



namespace Sydario.App.Services
{
    /// <summary>
    /// PostgreSQL服务接口
    /// 负责PostgreSQL数据库的管理
    /// </summary>
    public interface IPostgresqlService
    {
        /// <summary>
        /// 检查PostgreSQL是否正在运行
        /// </summary>
        /// <returns>PostgreSQL是否正在运行</returns>
        Task<bool> IsPostgresqlRunningAsync();
        
        /// <summary>
        /// 获取PostgreSQL版本
        /// </summary>
        /// <returns>PostgreSQL版本信息</returns>
        Task<string> GetPostgresqlVersionAsync();
        
        /// <summary>
        /// 启动PostgreSQL服务
        /// </summary>
        /// <param name="logCallback">日志回调</param>
        /// <returns>启动是否成功</returns>
        Task<bool> StartPostgresqlAsync(Action<string>? logCallback = null);
        
        /// <summary>
        /// 停止PostgreSQL服务
        /// </summary>
        /// <returns>停止是否成功</returns>
        Task<bool> StopPostgresqlAsync();
        
        /// <summary>
        /// 获取PostgreSQL服务状态
        /// </summary>
        /// <returns>PostgreSQL服务状态</returns>
        Task<string> GetPostgresqlStatusAsync();
        
        /// <summary>
        /// 测试PostgreSQL连接
        /// </summary>
        /// <returns>连接是否成功</returns>
        Task<bool> TestConnectionAsync();
        
        /// <summary>
        /// 获取PostgreSQL数据库信息
        /// </summary>
        /// <returns>数据库信息</returns>
        Task<string> GetDatabaseInfoAsync();
    }
}
