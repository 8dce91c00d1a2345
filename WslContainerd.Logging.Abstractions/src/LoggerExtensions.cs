/*
 * Wraps the logger's Information, Warning, Error and Debug calls so that named placeholders such
 * as {name} are rewritten to positional ones before logging. Each wrapper sends the message and
 * arguments through ConvertStructuredLog and logs the result. If that throws, the wrapper logs the
 * raw message without arguments instead.
 */
using System;

namespace WslContainerd.Logging.Abstractions;

/// <summary>
/// 为 WSLC 日志接口提供结构化日志参数安全转换扩展
/// </summary>
public static class LoggerExtensions
{
    /// <summary>
    /// 安全记录信息级日志，避免格式化异常
    /// </summary>
    public static void LogInformationSafe(this IWslContainerdLogger logger, string message, params object[] args)
    {
        try
        {
            var (convertedMessage, convertedArgs) = ConvertStructuredLog(message, args);
            logger.LogInformation(convertedMessage, convertedArgs);
        }
        catch (FormatException)
        {
            // 格式化失败时，回退到仅记录消息
            logger.LogInformation(message);
        }
        catch (Exception ex)
        {
            // 记录格式化错误到日志
            logger.LogWarning("日志格式化失败: {0}", ex.Message);
            // Only this method reports the failure as a warning before falling back. A
            // FormatException is caught earlier and skips that warning.
            logger.LogInformation(message);
        }
    }

    /// <summary>
    /// 安全记录警告级日志，避免格式化异常
    /// </summary>
    public static void LogWarningSafe(this IWslContainerdLogger logger, string message, params object[] args)
    {
        // This bare catch takes any exception and falls back to the raw message, logging no
        // warning.
        try
        {
            var (convertedMessage, convertedArgs) = ConvertStructuredLog(message, args);
            logger.LogWarning(convertedMessage, convertedArgs);
        }
        catch
        {
            // 如果格式化失败，直接使用原始消息
            logger.LogWarning(message);
        }
    }

    /// <summary>
    /// 安全记录错误级日志，避免格式化异常
    /// </summary>
    public static void LogErrorSafe(this IWslContainerdLogger logger, Exception ex, string message, params object[] args)
    {
        try
        {
            var (convertedMessage, convertedArgs) = ConvertStructuredLog(message, args);
            logger.LogError(ex, convertedMessage, convertedArgs);
        }
        catch
        {
            // 如果格式化失败，直接使用原始消息
            logger.LogError(ex, message);
        }
    }

    /// <summary>
    /// 安全记录调试级日志，避免格式化异常
    /// </summary>
    public static void LogDebugSafe(this IWslContainerdLogger logger, string message, params object[] args)
    {
        try
        {
            var (convertedMessage, convertedArgs) = ConvertStructuredLog(message, args);
            logger.LogDebug(convertedMessage, convertedArgs);
        }
        catch
        {
            // 如果格式化失败，直接使用原始消息
            logger.LogDebug(message);
        }
    }

    /// <summary>
    /// 将命名参数转换为位置参数
    /// 例如："消息 {name} 值 {value}" -> "消息 {0} 值 {1}"
    /// </summary>
    private static (string Message, object[] Args) ConvertStructuredLog(string message, object[] args)
    {
        // A null or empty message, or no arguments, leaves the template unchanged.
        if (string.IsNullOrEmpty(message) || args == null || args.Length == 0)
        {
            // A null argument array is replaced with an empty one, so the logger never receives
            // null.
            return (message, args ?? Array.Empty<object>());
        }

        // 检查是否已经是位置参数格式
        if (System.Text.RegularExpressions.Regex.IsMatch(message, @"\{\d+(?::[^}]*)?\}") &&
            !System.Text.RegularExpressions.Regex.IsMatch(message, @"\{[a-zA-Z_][a-zA-Z0-9_]*(?::[^}]*)?\}"))
        {
            // 已经是位置参数格式，直接返回
            return (message, args);
        }

        // 解析命名参数格式
        var matches = System.Text.RegularExpressions.Regex.Matches(message, @"\{([a-zA-Z_][a-zA-Z0-9_]*)(?::([^}]*))?\}");

        // This is reached when a numeric placeholder sits beside named ones, or when there are no
        // placeholders at all. With no named matches, the input is returned unchanged.
        if (matches.Count == 0)
        {
            return (message, args);
        }

        // 构建新的消息模板
        var newMessage = message;
        // The array is sized by the placeholder count, not by args.Length. Extra arguments are
        // dropped, and a repeated name takes a new index and the next argument.
        var newArgs = new object[matches.Count];

        // 从后往前替换，避免索引偏移问题
        for (int i = matches.Count - 1; i >= 0; i--)
        {
            var match = matches[i];
            // An empty spec after the colon is treated as no format.
            var format = match.Groups[2].Success ? match.Groups[2].Value : null;

            // 保持类型格式说明符
            var replacement = string.IsNullOrEmpty(format) ? $"{{{i}}}" : $"{{{i}:{format}}}";

            // 替换消息中的参数
            newMessage = newMessage.Substring(0, match.Index) + replacement + newMessage.Substring(match.Index + match.Length);

            // 设置位置参数值
            newArgs[i] = i < args.Length ? args[i] : string.Empty;
        }

        // For example, "User {name} age {age:D3}" with ("bob", 7) becomes "User {0} age {1:D3}"
        // with ["bob", 7]. With only ("bob"), the second argument becomes an empty string.
        return (newMessage, newArgs);
    }
}
