/*
 * Checks whether a clarifying question meant for the user is usable and, if not, gives a fixed
 * fallback sentence in Chinese or English. Callers test IsPlaceholderOrInvalid first and then call
 * BuildFriendlyClarification for the replacement text.
 */
namespace Sydario.IntelligentRouting.Prompt.Pack;

/// <summary>过滤澄清问题的占位 / 英文枚举泄漏，统一返回友好话术。</summary>
public static class AskUserSpeechGuard
{
    private static readonly string[] PlaceholderExact =
    [
        "澄清问题", "澄清", "Clarifying question", "clarifying question",
        "ask_user", "Ask user", "需要澄清", "请澄清", "...", "…"
    ];

    /// <summary>是否为无效/占位 ask_user（应替换为友好句）。</summary>
    public static bool IsPlaceholderOrInvalid(string? askUser)
    {
        if (string.IsNullOrWhiteSpace(askUser))
            return true;

        // Placeholder matching uses the trimmed text and ignores case, so "  ASK USER " counts as
        // the "Ask user" entry; the length check then rejects anything under 8 characters, such as
        // the 5-character "请补充细节".
        var trimmed = askUser.Trim();
        if (PlaceholderExact.Any(p => string.Equals(trimmed, p, StringComparison.OrdinalIgnoreCase)))
            return true;

        // 过短/非人话
        if (trimmed.Length < 8)
            return true;

        // These routing field names are rejected wherever they appear in the text, not only as
        // whole strings.
        if (trimmed.Contains("next_action", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("direct_answer", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>按用户输入语言生成友好澄清句。</summary>
    public static string BuildFriendlyClarification(string? userInput, string? locale = null)
    {
        // Chinese is chosen when locale equals "zh" in any case, or when either string holds a
        // character in U+4E00–U+9FFF. A locale of "zh-CN" with all-English input therefore gets
        // the English sentence.
        if (string.Equals(locale, "zh", StringComparison.OrdinalIgnoreCase) || LooksChinese(userInput) || LooksChinese(locale))
            return "我想确认一下你的意思：可以再说具体一点吗？例如说明你希望我怎么做、或补充关键细节，我好按你的意图继续。";

        return "Just to make sure I understand — could you share a bit more detail about what you'd like me to do?";
    }

    private static bool LooksChinese(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return false;
        return text.Any(c => c >= '\u4e00' && c <= '\u9fff');
    }
}
