using Sydario.IntelligentRouting.Prompt.Product;
using Sydario.ModelTraining.Services;

namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// 能力意图分类：把用户一句话归入所需能力类别（实时外部数据、记忆回忆、时间段对话回顾、知识库文档、创作）。
/// Pure wording rules, no model call, so every gate can ask it cheaply.
/// </summary>
public static class CapabilityIntentClassifier
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>A request to create a text (poem, story, lyrics ...).</summary>
    private static readonly Regex CreativeSignal = new(
        @"(?:写|创作|编)(?:一|两|几)?(?:首|个|篇|段|则|副)?(?:[\u4e00-\u9fff]{0,8}?的)?(?:诗|诗词|歌词|歌|故事|小说|剧本|散文|童话|寓言|文案|段子|笑话|对联|绕口令)"
        + @"|write\s+(?:me\s+)?(?:a|an|some)?\s*(?:short\s+)?(?:poem|story|song|lyrics|haiku|novel|script|joke|limerick|fairy\s+tale)"
        + @"|compose\s+(?:a|an)\s+(?:poem|song)|make\s+up\s+a\s+story|头脑风暴|brainstorm",
        Options);

    /// <summary>A time window the user can mean for past conversations.</summary>
    private static readonly Regex TimeWindowSignal = new(
        @"今天|昨天|前天|这周|本周|上周|这个?星期|上个?星期|这个?礼拜|上个?礼拜|最近|近\s*\d+\s*天|这几天|前几天|上午|下午|早上|今早|刚才"
        + @"|today|yesterday|this\s+week|last\s+week|past\s+\d+\s+days?|earlier\s+today|recently",
        Options);

    /// <summary>Wording that asks what was talked about or done together.</summary>
    private static readonly Regex ConversationRecallSignal = new(
        @"聊(?:了|过)|说(?:了|过)(?:些)?(?:什么|啥|哪些)|谈(?:了|过)|讨论(?:了|过)|对话|聊天记录|做了(?:什么|啥|哪些)|干了(?:什么|啥|哪些)"
        + @"|what\s+did\s+(?:we|i)\s+(?:talk|discuss|chat|do|say)|our\s+(?:conversation|chat)s?",
        Options);

    /// <summary>Wording that asks for something the user told the assistant before.</summary>
    private static readonly Regex MemoryRecallSignal = new(
        @"(?:你)?(?:还)?记得(?!提醒|要|去|帮)|记不记得|(?:我|咱)(?:之前|以前|上次|曾经|早先)?(?:跟你|和你|对你|给你)?(?:说|讲|提|告诉)(?:过|到过)(?:你)?"
        + @"|我(?:的)?(?:名字|生日|爱好|喜好|口味|习惯)是(?:什么|啥|哪天|几号)|你知道我(?:喜欢|叫什么|住在|是做)"
        + @"|do\s+you\s+remember|did\s+i\s+(?:tell|mention)|what\s+did\s+i\s+(?:tell|say)|remember\s+(?:what|when)\s+i"
        + @"|what(?:'s|\s+is)\s+my\s+(?:name|birthday|favou?rite)",
        Options);

    /// <summary>Wording that points at the user's imported documents.</summary>
    private static readonly Regex KnowledgeDocumentSignal = new(
        @"知识库|(?:我|已|之前)?(?:导入|上传|收藏)(?:的|过的)(?:文档|资料|文件|手册|论文)|(?:文档|资料|手册|论文|说明书)(?:里|中|上|内)|根据(?:文档|资料|知识库|手册)"
        + @"|knowledge\s*base|(?:my|the|imported|uploaded)\s+(?:documents?|docs|manuals?|papers?)|according\s+to\s+(?:the|my)\s+(?:documents?|docs|manual)",
        Options);

    /// <summary>Live outside data beyond the training filter's list.</summary>
    private static readonly Regex ExternalRealtimeExtra = new(
        @"路况|堵车|航班(?:动态|状态)|比分|油价|币价|比特币(?:价格|多少钱)|实时(?:价格|行情|数据)|行情|最新消息"
        + @"|exchange\s+rate|traffic|live\s+score|flight\s+status|latest\s+news|bitcoin\s+price",
        Options);

    /// <summary>How many memories the assistant holds.</summary>
    private static readonly Regex MemoryStatsSignal = new(
        @"(?:多少|几)(?:条|个|份)?(?:记忆)|记忆.{0,6}(?:多少|几条|数量|条数|总数)|记住了(?:多少|几)|记了(?:多少|几)"
        + @"|how\s+many\s+memor(?:y|ies)|memory\s+count|number\s+of\s+memories",
        Options);

    /// <summary>
    /// Classes are checked in a fixed order: creative writing first (a poem about rain is not a
    /// weather question), then conversation and memory recall, then documents, then live data.
    /// Empty input is <see cref="CapabilityClass.None"/>.
    /// </summary>
    public static CapabilityClass Classify(string? text)
    {
        var input = (text ?? string.Empty).Trim();
        if (input.Length == 0)
            return CapabilityClass.None;

        if (CreativeSignal.IsMatch(input))
            return CapabilityClass.Creative;

        if (TimeWindowSignal.IsMatch(input) && ConversationRecallSignal.IsMatch(input))
            return CapabilityClass.TemporalRecall;

        // A count question about memories is a statistics goal, not a recall.
        if (MemoryRecallSignal.IsMatch(input) && !IsMemoryStatsQuery(input))
            return CapabilityClass.MemoryRecall;

        // "How do I import into the knowledge base" is product help, not a document question.
        if (KnowledgeDocumentSignal.IsMatch(input) && !ProductCapabilityIntentDetector.IsHowToConfigure(input))
            return CapabilityClass.KnowledgeDocument;

        if (DynamicFactSampleFilter.IsExternalRealtimeUserInput(input) || ExternalRealtimeExtra.IsMatch(input))
            return CapabilityClass.ExternalRealtime;

        return CapabilityClass.None;
    }

    /// <summary>True when the user asks how many memories are stored.</summary>
    public static bool IsMemoryStatsQuery(string? text)
    {
        var input = (text ?? string.Empty).Trim();
        return input.Length > 0 && MemoryStatsSignal.IsMatch(input);
    }
}
