using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具接口，定义系统工具的标准规范
/// </summary>
public interface ITool
{
    /// <summary>
    /// 工具名称（唯一标识）
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// 工具描述
    /// </summary>
    string Description { get; }
    
    /// <summary>
    /// 工具版本
    /// </summary>
    string Version { get; }
    
    /// <summary>
    /// 工具分类
    /// </summary>
    ToolCategory Category { get; }
    
    /// <summary>
    /// 工具优先级（数值越高优先级越高）
    /// </summary>
    int Priority { get; }
    
    /// <summary>
    /// 工具是否可用
    /// </summary>
    bool IsAvailable { get; }
    
    /// <summary>
    /// 工具支持的参数
    /// </summary>
    ToolParameter[] SupportedParameters { get; }
    
    /// <summary>
    /// 工具支持的意图类型
    /// </summary>
    IntentType[] SupportedIntents { get; }
    
    /// <summary>
    /// 执行工具
    /// </summary>
    /// <param name="input">用户输入</param>
    /// <param name="parameters">执行参数</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>执行结果</returns>
    Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 验证参数
    /// </summary>
    /// <param name="parameters">待验证的参数</param>
    /// <returns>验证结果</returns>
    ToolValidationResult ValidateParameters(Dictionary<string, object> parameters);
    
    /// <summary>
    /// 获取工具帮助信息
    /// </summary>
    /// <returns>帮助信息</returns>
    ToolHelpInfo GetHelpInfo();
    
    /// <summary>
    /// 初始化工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>初始化结果</returns>
    Task<bool> InitializeAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 清理工具资源
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理结果</returns>
    Task<bool> CleanupAsync(CancellationToken cancellationToken = default);
}
