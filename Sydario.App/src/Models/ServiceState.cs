namespace Sydario.App.Models
{
    /// <summary>
    /// 服务状态
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// 未知
        /// </summary>
        Unknown,
        
        /// <summary>
        /// 启动中
        /// </summary>
        Starting,
        
        /// <summary>
        /// 运行中
        /// </summary>
        Running,
        
        /// <summary>
        /// 已停止
        /// </summary>
        Stopped,
        
        /// <summary>
        /// 错误
        /// </summary>
        Error,
        
        /// <summary>
        /// 警告
        /// </summary>
        Warning,
        
        /// <summary>
        /// 未安装
        /// </summary>
        NotInstalled,
        
        /// <summary>
        /// 通过
        /// </summary>
        Passed,
        
        /// <summary>
        /// 失败
        /// </summary>
        Failed
    }
}
