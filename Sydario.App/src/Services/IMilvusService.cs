using WslContainerd.Net;



namespace Sydario.App.Services
{
    /// <summary>
    /// Milvus服务接口
    /// 负责Milvus向量数据库的管理
    /// </summary>
    public interface IMilvusService
    {
        /// <summary>
        /// 检查Milvus是否正在运行
        /// </summary>
        /// <returns>Milvus是否正在运行</returns>
        Task<bool> IsMilvusRunningAsync();
        
        /// <summary>
        /// 获取Milvus版本
        /// </summary>
        /// <returns>Milvus版本信息</returns>
        Task<string> GetMilvusVersionAsync();
        
        /// <summary>
        /// 启动Milvus服务
        /// </summary>
        /// <param name="logCallback">日志回调</param>
        /// <returns>启动是否成功</returns>
        Task<bool> StartMilvusAsync(Action<string>? logCallback = null);
        
        /// <summary>
        /// 停止Milvus服务
        /// </summary>
        /// <returns>停止是否成功</returns>
        Task<bool> StopMilvusAsync();
        
        /// <summary>
        /// 获取Milvus服务状态
        /// </summary>
        /// <returns>Milvus服务状态</returns>
        Task<string> GetMilvusStatusAsync();
        
        /// <summary>
        /// 测试Milvus连接
        /// </summary>
        /// <returns>连接是否成功</returns>
        Task<bool> TestConnectionAsync();
        
        /// <summary>
        /// 获取Milvus数据库信息
        /// </summary>
        /// <returns>数据库信息</returns>
        Task<string> GetDatabaseInfoAsync();
    }
}
