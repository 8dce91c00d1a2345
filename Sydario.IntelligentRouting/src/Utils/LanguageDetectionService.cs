/*
 * Guesses whether text is Chinese or English by looking for any CJK ideograph. It maps the
 * resulting code to an instruction line for a reply. It also checks whether a reply's guessed
 * language equals the input's and logs a warning when they differ.
 */
using WslContainerd.Logging.Abstractions;
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Utils;

/// <summary>
/// 语言检测服务
/// </summary>
public class LanguageDetectionService
{
    private readonly IWslContainerdLogger _logger;

    public LanguageDetectionService(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 检测输入语言
    /// </summary>
    /// <param name="text">待检测文本</param>
    /// <returns>语言代码 (zh/en)</returns>
    public string DetectLanguage(string text)
    {
        // Null, empty and whitespace-only text are all reported as English.
        if (string.IsNullOrWhiteSpace(text))
            return "en";
            
        try
        {
            // 简单的中文字符检测
            if (ContainsChinese(text))
            {
                _logger.LogDebug("检测到中文输入: {0}", text);
                return "zh";
            }
            
            _logger.LogDebug("检测到英文输入: {0}", text);
            return "en";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "语言检测失败: {0}", text);
            // Any failure during detection also falls back to "en", so callers always get one of
            // the two codes.
            return "en"; // 默认英文
        }
    }

    /// <summary>
    /// 检测是否包含中文字符
    /// </summary>
    /// <param name="text">文本</param>
    /// <returns>是否包含中文</returns>
    private bool ContainsChinese(string text)
    {
        // One character in U+4E00–U+9FFF is enough, so mixed text such as "hello 你好" counts as
        // Chinese, and so does Japanese text with kanji. Korean Hangul lies outside this range and
        // counts as English.
        return Regex.IsMatch(text, @"[\u4e00-\u9fff]");
    }

    /// <summary>
    /// 生成语言特定的提示词
    /// </summary>
    /// <param name="detectedLanguage">检测到的语言</param>
    /// <returns>语言特定的提示词</returns>
    public string GetLanguageSpecificPrompt(string detectedLanguage)
    {
        // Only "zh" and "en" get a specific instruction; any other code gets the generic
        // same-language line.
        return detectedLanguage switch
        {
            "zh" => "请用中文回复用户。",
            "en" => "Please respond in English.",
            _ => "Please respond in the same language as the user input."
        };
    }

    /// <summary>
    /// 验证语言一致性
    /// </summary>
    /// <param name="userInput">用户输入</param>
    /// <param name="aiResponse">AI响应</param>
    /// <returns>是否语言一致</returns>
    public bool ValidateLanguageMatch(string userInput, string aiResponse)
    {
        var inputLanguage = DetectLanguage(userInput);
        // Both sides go through the same two-way guess, so an English input and a reply containing
        // one Chinese character give en against zh and a mismatch.
        var responseLanguage = DetectLanguage(aiResponse);
        
        var match = inputLanguage == responseLanguage;
        
        if (!match)
        {
            _logger.LogWarning("语言不匹配 - 输入语言: {0}, 响应语言: {1}", 
                inputLanguage, responseLanguage);
        }
        
        return match;
    }
}
