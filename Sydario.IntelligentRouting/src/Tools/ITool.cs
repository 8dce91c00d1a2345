using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Tools
{
    /// <summary>
    /// 工具接口 - 定义所有工具必须实现的方法
    /// </summary>
    public interface ITool
    {
        /// <summary>
        /// 工具名称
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
        /// 工具类别
        /// </summary>
        ToolCategory Category { get; }

        /// <summary>
        /// 支持的参数定义
        /// </summary>
        ToolParameter[] SupportedParameters { get; }

        /// <summary>
        /// 支持的意图类型
        /// </summary>
        IntentType[] SupportedIntents { get; }

        /// <summary>
        /// 执行工具
        /// </summary>
        /// <param name="input">用户输入</param>
        /// <param name="parameters">工具参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>工具执行结果</returns>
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
        /// 工具是否可用
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// 工具优先级
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// 初始化工具
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否初始化成功</returns>
        Task<bool> InitializeAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 清理资源
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否清理成功</returns>
        Task<bool> CleanupAsync(CancellationToken cancellationToken = default);
    }
}
