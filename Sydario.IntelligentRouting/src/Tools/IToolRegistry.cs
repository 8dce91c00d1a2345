using Sydario.IntelligentRouting.Intent;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具注册表接口，负责管理工具的注册和发现
/// </summary>
public interface IToolRegistry
{
    /// <summary>
    /// 注册工具
    /// </summary>
    /// <param name="tool">工具实例</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>注册结果</returns>
    Task<bool> RegisterToolAsync(ITool tool, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 注销工具
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>注销结果</returns>
    Task<bool> UnregisterToolAsync(string toolName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取工具
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <returns>工具实例，如果不存在则返回null</returns>
    ITool? GetTool(string toolName);
    
    /// <summary>
    /// 获取所有已注册的工具
    /// </summary>
    /// <returns>工具列表</returns>
    IEnumerable<ITool> GetAllTools();
    
    /// <summary>
    /// 按分类获取工具
    /// </summary>
    /// <param name="category">工具分类</param>
    /// <returns>工具列表</returns>
    IEnumerable<ITool> GetToolsByCategory(ToolCategory category);
    
    /// <summary>
    /// 按意图类型获取工具
    /// </summary>
    /// <param name="intentType">意图类型</param>
    /// <returns>工具列表</returns>
    IEnumerable<ITool> GetToolsByIntent(IntentType intentType);
    
    /// <summary>
    /// 获取按优先级排序的工具
    /// </summary>
    /// <param name="intentType">意图类型</param>
    /// <param name="maxCount">最大数量</param>
    /// <returns>工具列表</returns>
    IEnumerable<ITool> GetToolsByPriority(IntentType intentType, int maxCount = 5);
    
    /// <summary>
    /// 检查工具是否已注册
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <returns>是否已注册</returns>
    bool IsToolRegistered(string toolName);
    
    /// <summary>
    /// 获取注册的工具数量
    /// </summary>
    /// <returns>工具数量</returns>
    int GetToolCount();
    
    /// <summary>
    /// 获取注册统计信息
    /// </summary>
    /// <returns>统计信息</returns>
    ToolRegistryStatistics GetStatistics();
    
    /// <summary>
    /// 初始化所有工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>初始化结果</returns>
    Task<ToolInitializationResult> InitializeAllToolsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 清理所有工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理结果</returns>
    Task<ToolCleanupResult> CleanupAllToolsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 工具注册事件
    /// </summary>
    event EventHandler<ToolRegisteredEventArgs> ToolRegistered;
    
    /// <summary>
    /// 工具注销事件
    /// </summary>
    event EventHandler<ToolUnregisteredEventArgs> ToolUnregistered;
    
    /// <summary>
    /// 工具状态变更事件
    /// </summary>
    event EventHandler<ToolStatusChangedEventArgs> ToolStatusChanged;
}
