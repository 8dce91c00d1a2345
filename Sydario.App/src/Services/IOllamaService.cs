using WslContainerd.Ollama;


namespace Sydario.App.Services
{
    /// <summary>
    /// Ollama服务接口
    /// 负责AI模型推理服务的管理
    /// </summary>
    public interface IOllamaService
    {
        /// <summary>
        /// 检查Ollama服务是否正在运行
        /// </summary>
        /// <returns>Ollama服务是否正在运行</returns>
        Task<bool> IsOllamaRunningAsync();
        
        /// <summary>
        /// 获取Ollama版本
        /// </summary>
        /// <returns>Ollama版本信息</returns>
        Task<string> GetOllamaVersionAsync();
        
        /// <summary>
        /// 启动Ollama服务
        /// </summary>
        /// <param name="logCallback">日志回调</param>
        /// <returns>启动是否成功</returns>
        Task<bool> StartOllamaAsync(Action<string>? logCallback = null);
        
        /// <summary>
        /// 停止Ollama服务
        /// </summary>
        /// <returns>停止是否成功</returns>
        Task<bool> StopOllamaAsync();
        
        /// <summary>
        /// 获取Ollama服务状态
        /// </summary>
        /// <returns>Ollama服务状态</returns>
        Task<string> GetOllamaStatusAsync();
        
        /// <summary>
        /// 测试Ollama连接
        /// </summary>
        /// <returns>连接是否成功</returns>
        Task<bool> TestConnectionAsync();
        
        /// <summary>
        /// 获取Ollama服务信息
        /// </summary>
        /// <returns>服务信息</returns>
        Task<string> GetServiceInfoAsync();
        
        /// <summary>
        /// 获取已下载的模型列表
        /// </summary>
        /// <returns>模型列表JSON字符串</returns>
        Task<string> ListModelsAsync();
        
        /// <summary>
        /// 获取已下载的模型列表（详细信息）
        /// </summary>
        /// <returns>模型列表</returns>
        Task<List<OllamaModel>> GetDownloadedModelsAsync();
        
        /// <summary>
        /// 检查模型是否已下载
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <returns>模型是否已下载</returns>
        Task<bool> IsModelDownloadedAsync(string modelName);
        
        /// <summary>
        /// 下载模型
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <param name="progressCallback">进度回调</param>
        /// <returns>下载是否成功</returns>
        Task<bool> DownloadModelAsync(string modelName, Action<DownloadProgressInfo>? progressCallback = null);
        
        /// <summary>
        /// 删除模型
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <returns>删除是否成功</returns>
        Task<bool> DeleteModelAsync(string modelName);
        
        /// <summary>
        /// 获取模型详细信息
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <returns>模型详细信息</returns>
        Task<OllamaModel?> GetModelInfoAsync(string modelName);
        
        /// <summary>
        /// 生成简单文本
        /// </summary>
        /// <param name="model">模型名称</param>
        /// <param name="prompt">提示词</param>
        /// <param name="temperature">温度参数</param>
        /// <returns>生成的文本</returns>
        Task<string> GenerateSimpleTextAsync(string model, string prompt, float temperature = 0.7f);
        
        /// <summary>
        /// 简单聊天
        /// </summary>
        /// <param name="model">模型名称</param>
        /// <param name="message">消息内容</param>
        /// <param name="temperature">温度参数</param>
        /// <returns>聊天回复</returns>
        Task<string> ChatSimpleAsync(string model, string message, float temperature = 0.7f);
        
        /// <summary>
        /// 流式聊天
        /// </summary>
        /// <param name="model">模型名称</param>
        /// <param name="message">消息内容</param>
        /// <param name="progressCallback">进度回调</param>
        /// <param name="temperature">温度参数</param>
        /// <returns>生成任务</returns>
        Task StreamChatAsync(string model, string message, Action<string> progressCallback, float temperature = 0.7f);
        
        /// <summary>
        /// 检查GPU支持
        /// </summary>
        /// <returns>GPU支持状态</returns>
        Task<bool> CheckGpuSupportAsync();
        
        /// <summary>
        /// 获取GPU信息
        /// </summary>
        /// <returns>GPU信息</returns>
        Task<string> GetGpuInfoAsync();
        
        /// <summary>
        /// 检查端口映射
        /// </summary>
        /// <returns>端口映射是否正确</returns>
        Task<bool> CheckPortMappingAsync();
        
        /// <summary>
        /// 尝试修复端口映射问题
        /// </summary>
        /// <returns>修复是否成功</returns>
        Task<bool> FixPortMappingAsync();
        
        /// <summary>
        /// 获取连接诊断信息
        /// </summary>
        /// <returns>诊断信息</returns>
        Task<string> GetConnectionDiagnosticsAsync();

    }
}
