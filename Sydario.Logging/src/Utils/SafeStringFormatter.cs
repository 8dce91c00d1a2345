using System.Text.RegularExpressions;

namespace Sydario.Logging.Utils;

/// <summary>
/// 安全的日志消息格式化：支持位置占位符 {0} 与命名占位符 {Name}（按出现顺序取参数），
/// 格式错误或参数不足时不抛异常，对应占位符原样保留。
/// </summary>
public static class SafeStringFormatter
{
    // {{ 与 }} 为转义括号；其余 {名称[,对齐][:格式]} 为占位符。
    private static readonly Regex Placeholder = new(@"\{\{|\}\}|\{([^{}:,]+)(,[^{}:]*)?(?::([^{}]*))?\}", RegexOptions.Compiled);

    /// <summary>
    /// 用参数格式化消息
    /// </summary>
    public static string Format(string message, params object[] args)
    {
        // With no arguments the message comes back unchanged, so escaped braces such as "{{" are
        // not collapsed here.
        if (string.IsNullOrEmpty(message) || args == null || args.Length == 0)
            return message;

        var next = 0;
        return Placeholder.Replace(message, match =>
        {
            if (match.Value == "{{") return "{";
            if (match.Value == "}}") return "}";

            var name = match.Groups[1].Value.Trim();
            // A numeric name picks that argument directly. Any other name takes the next unused
            // sequential slot. For example, "{A} {0} {B}" with (x, y) gives "x x y".
            var index = int.TryParse(name, out var position) ? position : next++;
            if (index < 0 || index >= args.Length)
                return match.Value; // 参数不足：保留占位符

            var arg = args[index];
            try
            {
                // This builds a one-argument format item that keeps the alignment and format
                // string. For example, "{Price,8:F2}" becomes "{0,8:F2}".
                var hole = "{0" + match.Groups[2].Value + (match.Groups[3].Success ? ":" + match.Groups[3].Value : "") + "}";
                return string.Format(hole, arg);
            }
            catch (FormatException)
            {
                // 格式说明符无效：只输出参数本身
                return arg?.ToString() ?? string.Empty;
            }
        });
    }
}
