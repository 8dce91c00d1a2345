namespace Sydario.IntelligentRouting.Utils;

/// <summary>
/// 语言路由服务接口 - 智能语言检测和翻译
/// </summary>
public interface ILanguageRouter
{
    /// <summary>
    /// 处理多语言输入输出
    /// 自动检测用户输入语言和AI回复语言，进行智能翻译路由
    /// </summary>
    /// <param name="userInput">用户输入</param>
    /// <param name="aiResponse">AI回复</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>处理后的AI回复（可能经过翻译）</returns>
    Task<string> ProcessLanguageAsync(string userInput, string aiResponse, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 检测用户输入语言
    /// </summary>
    /// <param name="userInput">用户输入</param>
    /// <returns>语言代码（如：zh-CN, en-US等）</returns>
    string DetectUserLanguage(string userInput);
    
    /// <summary>
    /// 检测AI回复语言
    /// </summary>
    /// <param name="aiResponse">AI回复</param>
    /// <returns>语言代码</returns>
    string DetectResponseLanguage(string aiResponse);
    
    /// <summary>
    /// 检查是否需要语言处理
    /// </summary>
    /// <param name="userInput">用户输入</param>
    /// <param name="aiResponse">AI回复</param>
    /// <returns>是否需要语言处理</returns>
    bool NeedsLanguageProcessing(string userInput, string aiResponse);
}
