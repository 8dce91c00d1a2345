namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// 诚实拒答话术：能力边界之外（查不到的记忆、无法联网的实时数据）如实说明，不编造、不回"已记录"类话术。
/// </summary>
public static class HonestRefuseComposer
{
    /// <summary>Reply when memory retrieval found nothing for a recall question.</summary>
    public static string MemoryNotFound(string? locale)
        => IsZh(locale)
            ? "我没有找到相关的记忆，不能凭空编一个答案给你。如果你愿意再告诉我一次，我会记下来。"
            : "I couldn't find anything about that in my memory, and I won't make it up. If you tell me again, I'll remember it.";

    /// <summary>Reply when conversation recall found no messages in the asked time window.</summary>
    public static string ConversationNotFound(string? locale, string? rangeStart = null, string? rangeEnd = null)
    {
        var hasRange = !string.IsNullOrWhiteSpace(rangeStart) && !string.IsNullOrWhiteSpace(rangeEnd);
        if (IsZh(locale))
            return hasRange
                ? $"在时间段 [{rangeStart}, {rangeEnd}) 里我没有找到我们的对话记录，所以没法回顾那段时间聊了什么。"
                : "我没有找到那段时间的对话记录，所以没法回顾当时聊了什么。";
        return hasRange
            ? $"I found no conversation records in [{rangeStart}, {rangeEnd}), so I can't recap what we talked about then."
            : "I found no conversation records for that time, so I can't recap what we talked about.";
    }

    /// <summary>Whole reply for a turn that only asks for live outside data.</summary>
    public static string ExternalRealtime(string? locale)
        => IsZh(locale)
            ? "我运行在你的电脑本机、没有联网，查不到天气、股价、汇率、新闻这类实时信息，也不会编一个数字给你。可以用天气或行情类 App、网站查看。"
            : "I run locally on your computer without internet access, so I can't look up live data such as weather, stock prices, exchange rates or news, and I won't invent numbers. A weather or market app or website can tell you.";

    /// <summary>
    /// One rule line for the router prompt when the turn asks for live outside data next to
    /// answerable parts: say it is unavailable, answer the rest.
    /// </summary>
    public static string ExternalRealtimePartialNote(string? locale)
        => IsZh(locale)
            ? "本机助手无法联网：天气、股价、汇率、新闻等实时数据查不到，必须如实说明「无法查询」，禁止编造数值或结论。"
            : "This local assistant has no internet access: live data such as weather, stock prices, exchange rates or news is unavailable — say so honestly and never invent values.";

    private static bool IsZh(string? locale)
        => locale != null && locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
}
