/*
 * Decides from the text alone whether a message asks for date arithmetic relative to today, using
 * regexes. IsRelativeDateCalculation screens the message: it rejects empty or long input, current
 * date or time queries and memory or plan statements, then looks for relative-day words.
 * IsPureRelativeDateCalculation builds on it and also rejects compound requests and messages with
 * several question marks. It then needs an explicit date question or a bare relative word.
 * HasCompoundBeyondDateSignal exposes the compound check for separate use. All patterns are
 * compiled once, ignore case and use the invariant culture.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.SystemClock;

/// <summary>
/// 相对日期算术：消息中有「明天/后天」等，但用户期待的是<strong>当前轮注入的实时日期</strong>上推算，
/// 不可被 <c>[Memory Context]</c> 里更早的日期绘画/计划锚点劫持。
/// <para>边界：相对日替换只应发生在用户明显是在做"几天之后/前是星期几"的心算，
/// 而对话里经常会出现"明天打算去公园"这种携带未来计划的<strong>陈述性</strong>用语——那是请求而不是
/// "求解差分日期"。为了把二者分开，必须在正则以外追加一道：消息里若包含明显的<strong>记忆召回</strong>
/// 或<strong>计划/意图</strong>信号，就不当作相对日差计算处理。</para>
/// </summary>
public static class RelativeDateIntent
{
    /// <summary>公开节点：业务中可直接引用的相对日期触发正则源串。</summary>
    public const string RelativeDatePatternSource =
        "明天|昨天|后天|前天|大后天|大前天|(?:明天|昨天|后天|前天).*(?:礼拜几|星期几|周几|几号|日期)|(?:礼拜几|星期几|周几).*(?:明天|昨天|后天|前天)|天后|天前|往前|向前|倒推|过\\s*\\d+\\s*个?月|再过|下(?:个)?(?:周|星期)|\\d+\\s*days?\\s*(?:ago|later)|in\\s+\\d+\\s+(?:days?|months?|weeks?)|next\\s+(?:monday|week)|tomorrow|yesterday|day\\s+after\\s+tomorrow|从今天|往前数|数\\s*\\d*\\s*天|相对日期|几号是";

    /// <summary>
    /// Built from the public source string, so callers that reuse RelativeDatePatternSource match
    /// exactly the same words.
    /// </summary>
    private static readonly Regex RelativeDatePattern = new(
        RelativeDatePatternSource,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 覆盖「用户给出当日日期 + 组合请求（准备出门/建议/检索等）」的消息特征：
    /// 命中任一即视为复合意图，不得走纯相对日期算术先行分支。
    /// </summary>
    private static readonly Regex CompoundBeyondDateSignal = new(
        "准备|应该|建议|怎么|如何|带什么|出去玩|旅行|旅游|打包|注意事项|打算|准备做|做些什么|做什么|还有|以及|顺便|另外|然后|同时|再帮|帮我查|查下|查一下|看看|有多少|多少内容|知识库|文档管理|执行.*(?:指令|命令)|(?:指令|命令).*(?:执行|验证)|验证.*能力|好烦|不想|上班|养我|心情|低落|累了|烦死|吐槽|陪我|安慰|聊聊|故事|prepar|should\\s+i|what\\s+to\\s+(?:bring|pack|do)|advice|tips|don'?t\\s+want|fed\\s+up|support\\s+me|bored|knowledge\\s*base|how\\s+many|run\\s+(?:a\\s+)?command|execute",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// On its own this only marks a message as possibly a statement; the three stronger words are
    /// checked separately below.
    /// </summary>
    private static readonly Regex MemorySignal = new(
        "记得|计划|提醒|安排|上次|公园|会议|remember|remind|schedule|plan",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 问日期语义信号：消息在询问星期几/几号/相对若干天等。
    /// </summary>
    private static readonly Regex DateInquirySignal = new(
        "星期几|礼拜几|周几|几号|日期|哪一天|哪天|什么日子|是几|是哪|往前|向前|倒推|天后|天前|再过|从今天|往前数|数\\s*\\d*\\s*天|过\\s*\\d+\\s*个?月|下(?:个)?(?:周|星期)|what\\s+day|which\\s+day|what\\s+date|\\d+\\s*days?\\s*(?:ago|later)|in\\s+\\d+\\s+(?:days?|months?|weeks?)|day\\s+after\\s+tomorrow",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 纯相对词仅、无提问语义时也视为算术触发。`明天`/`昨天`/`前天` 单说就足以让模型明白用户在问实时日期；
    /// `明天12号` 等组合由 DateInquirySignal 覆盖。
    /// </summary>
    private static readonly Regex PureRelativeTokenOnly = new(
        @"^(?:大?[前后]天|明天|昨天|后天|前天|tomorrow|yesterday)[\s!！。.~～啊呀呢吗吧？?]*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 用户消息里是否已同时用标准句法「给当前日 + 诉求（准备出门、建议、知识库等）」，
    /// 确保绝不标投「仅此一问」先行答日：与 `IsPureRelativeDateCalculation` 分开使用（组合算式则严前提更高）。
    /// </summary>
    public static bool HasCompoundBeyondDateSignal(string? userInput)
    {
        // A null input becomes an empty string, which matches nothing, so the result is false.
        var text = (userInput ?? string.Empty).Trim();
        return CompoundBeyondDateSignal.IsMatch(text);
    }

    /// <summary>
    /// 是否疑似用户是在发起相对日期/星期几的运算；命中则运行时在模型输入里挂 <c>[CURRENT_TIME_STAMP]</c>。
    /// </summary>
    public static bool IsRelativeDateCalculation(string? userInput)
    {
        var text = (userInput ?? string.Empty).Trim();
        // Messages over 120 characters are treated as prose, not a date question, even if they
        // contain a relative-day word.
        if (text.Length == 0 || text.Length > 120)
            return false;

        // 用户在问当前时间/日期本身时，由 SystemClockIntent 先行应答（声明式），
        // 此处再匹配就会合并为"昨天和当前时间"而不是只答当前时间。
        if (SystemClockIntent.IsCurrentDateTimeQuery(text))
            return false;

        // A memory or plan word with no relative-day word ends the check early, e.g. "记得开会".
        if (MemorySignal.IsMatch(text) && !RelativeDatePattern.IsMatch(text))
            return false;

        // 含相对日词但带明确记忆召回/计划用语（上次、记得、计划）时，仍视为陈述而非日期算术。
        if (MemorySignal.IsMatch(text))
        {
            // Only these three words veto a message that has a relative-day word. "记得明天开会" returns
            // false, while "明天去公园" passes this step because 公园 is a weaker signal, and returns
            // true at the final match.
            if (text.Contains("上次", StringComparison.Ordinal)
                || text.Contains("记得", StringComparison.Ordinal)
                || text.Contains("计划", StringComparison.Ordinal))
            {
                return false;
            }
        }

        return RelativeDatePattern.IsMatch(text);
    }

    /// <summary>
    /// 用户<strong>只</strong>在发起日期算术：既要命中日期 token，又要满足「问日期」或「纯相对短句」，
    /// 且不能是「当前日 + 组合建议」——此时才允许执行器先行声明式应答。
    /// 命中则应在 <see cref="ISystemClock"/> 之上绕过模型。
    /// </summary>
    public static bool IsPureRelativeDateCalculation(string? userInput)
    {
        var text = (userInput ?? string.Empty).Trim();
        // All the screening of the looser check applies first, including the length limit and the
        // current-time exclusion.
        if (!IsRelativeDateCalculation(text))
            return false;
        if (CompoundBeyondDateSignal.IsMatch(text))
            return false;
        // Both full-width and ASCII question marks count. "明天几号？后天呢？" has two, so it is rejected
        // as a combined request.
        if (text.Count(c => c == '？' || c == '?') >= 2)
            return false; // 多个问号 → 组合诉求
        // "明天星期几" passes through the inquiry signal. "明天！" or "明天呢？" passes through the bare-token
        // pattern. "明天去" matches neither, so it is not answered directly.
        if (DateInquirySignal.IsMatch(text) || PureRelativeTokenOnly.IsMatch(text))
            return true;
        return false;
    }
}
