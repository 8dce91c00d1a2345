namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具注册服务接口
/// </summary>
public interface IToolRegistrationService
{
    /// <summary>
    /// 注册单个工具
    /// </summary>
    /// <param name="tool">工具实例</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>注册结果</returns>
    Task<bool> RegisterToolAsync(ITool tool, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取所有已注册的工具
    /// </summary>
    /// <returns>工具列表</returns>
    IEnumerable<ITool> GetRegisteredTools();
    
    /// <summary>
    /// 初始化所有工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>初始化结果</returns>
    Task<bool> InitializeAllToolsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 清理所有工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理结果</returns>
    Task CleanupAllToolsAsync(CancellationToken cancellationToken = default);
}
