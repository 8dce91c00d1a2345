/*
 * Detects short, verb-only instructions such as translate, summarise or rewrite sent while
 * referenced messages are in context, and turns the router decision into a call_model with a
 * compact prompt guide. TryCorrect gates on HasReferencedMessages and LooksLikeShortOpOnCitedText,
 * and leaves alone decisions that IsHealthyShortCallModel accepts. It then picks zh or en from the
 * presence of CJK characters and builds the guide with BuildShortGuide. The public helpers keep no
 * state and can be called on their own.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Prompt.Recipe;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 用户引用本机消息并发一条仅含"翻译/总结/改写…"等方向指令的短句时，上下文里已经由
/// <see cref="Prompt.ReferencedMessageContextProvider"/> 把消息正文作为事实注入。
/// 路由若把整段正文复制进 <c>model_call.prompt_guide</c>，会让 JSON 母语错配或截断/崩坏——
/// 这里纠正为**短指令 prompt_guide**，让主线只转发指令，不再携带巨量正文。
/// </summary>
public static partial class MessageRefsShortOpDecisionGuard
{
    /// <summary>短句上限：超过视为"主线型请求"，不属于本 guard 的目标模式。</summary>
    public const int MaxShortGuideChars = 280;

    /// <summary>短句放行：允许直接返回的识别词——翻译/总结/改写/解释/润色/精简/扩写等"对引用文本动词"。</summary>
    [GeneratedRegex(
        @"^(?:请)?(?:帮我)?(?:把|将)?(?:它|这段|这个|上面|刚才|以下)?(?:内容|文字|消息|故事)?(?:给)?(?:我)?(?:完整|仔细)?(?:地)?(?:翻译|译成|翻成|总结|概括|归纳|改写|润色|解释|精简|提炼|扩写|缩写)(?:一下|成[\u4e00-\u9fffA-Za-z]+)?[\s!！。.~～?？]*$|^(?:please\s+)?(?:translate|summarize|rewrite|paraphrase|explain|shorten|expand)(?:\s+it|\s+this|\s+the\s+(?:above|text|message|story))?[\s!.?]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ShortOpUtterance();

    public static bool LooksLikeShortOpOnCitedText(string? userInput)
    {
        var text = (userInput ?? string.Empty).Trim();
        // User text over 48 characters is rejected before the regex runs; this limit is separate
        // from MaxShortGuideChars, which applies to the router's guide.
        if (text.Length == 0 || text.Length > 48)
            return false;

        return ShortOpUtterance().IsMatch(text);
    }

    /// <summary>
    /// Either the MessageRefs aspect flag or a non-empty id list is enough; a null list without the
    /// flag gives false.
    /// </summary>
    public static bool HasReferencedMessages(ThinkingContext? context)
        => context != null
            && (context.PromptAspects.HasFlag(TurnContextAspects.MessageRefs)
                || context.ReferencedMessageIds?.Count > 0);

    /// <summary>
    /// 命中时覆写 decision：<c>next_action</c> 强制为 <c>call_model</c>，<c>model_call.prompt_guide</c>
    /// 替换为短指令（完整译文/总结放到 content_model 独立上下文里由执行器组装），并清理过期的 <c>tool_calls</c>/<c>direct_answer</c>。
    /// </summary>
    public static bool TryCorrect(RouterDecision decision, string? userInput, ThinkingContext? context)
    {
        if (decision == null || !HasReferencedMessages(context) || !LooksLikeShortOpOnCitedText(userInput))
            return false;

        // Any call_model whose trimmed guide is non-blank and at most 280 characters is kept as
        // is, even if its wording differs from BuildShortGuide.
        if (IsHealthyShortCallModel(decision))
            return false;

        // One ideograph is enough for zh: "翻译成英文" gives zh, while "translate it" gives en.
        var locale = ContainsCjk(userInput) ? "zh" : "en";
        var guide = BuildShortGuide(userInput!, locale);

        decision.NextAction = "call_model";
        decision.ToolCalls = null;
        decision.DirectAnswer = null;
        decision.AskUser = null;
        decision.Confidence = Math.Max(decision.Confidence ?? 0, 0.9);
        if (string.IsNullOrWhiteSpace(decision.Understanding))
            decision.Understanding = locale == "zh"
                ? "对关联消息执行短指令（翻译/总结/改写等）"
                : "Short op on referenced message(s)";

        decision.ModelCall = new ModelCallRequest
        {
            ModelType = "text_model",
            PromptGuide = guide,
            Reason = "message_refs_short_op_guard: avoid stuffing cited body into router JSON"
        };

        // Progress text and the if_slow policy are set together, and only when no progress text
        // exists, so an existing message keeps its own policy.
        if (string.IsNullOrWhiteSpace(decision.UserVisibleProgress))
        {
            decision.UserVisibleProgress = locale == "zh"
                ? "好的，正在处理您引用的内容…"
                : "Working on the cited message…";
            decision.ProgressPolicy = "if_slow";
        }

        return true;
    }

    public static bool IsHealthyShortCallModel(RouterDecision decision)
    {
        if (!string.Equals(decision.NextAction, "call_model", StringComparison.OrdinalIgnoreCase))
            return false;

        // Length is measured after trimming, so surrounding whitespace does not push a guide over
        // 280.
        var guide = decision.ModelCall?.PromptGuide?.Trim();
        if (string.IsNullOrWhiteSpace(guide) || guide.Length > MaxShortGuideChars)
            return false;

        return true;
    }

    public static string BuildShortGuide(string userInput, string locale)
    {
        var op = (userInput ?? string.Empty).Trim();
        if (locale == "zh")
        {
            // The checks run in order and the first matching verb wins; a bare "译" also matches
            // here.
            if (op.Contains("翻译", StringComparison.Ordinal) || op.Contains("译", StringComparison.Ordinal))
            {
                // The target language is the run of CJK or Latin letters after 译成 or 翻成: "翻译成英文"
                // yields 英文; with no match the guide falls back to 中文.
                var target = Regex.Match(op, @"(?:译|翻)成([\u4e00-\u9fffA-Za-z]+)");
                return "将「## 关联消息」中的气泡全文完整、流畅地翻译成" + (target.Success ? target.Groups[1].Value : "中文") + "；保持原意与语气，不要遗漏情节；只输出译文。";
            }
            if (op.Contains("总结", StringComparison.Ordinal) || op.Contains("概括", StringComparison.Ordinal) || op.Contains("归纳", StringComparison.Ordinal))
                return "总结「## 关联消息」中的气泡全文，抓住要点，用简洁中文输出。";
            if (op.Contains("改写", StringComparison.Ordinal) || op.Contains("润色", StringComparison.Ordinal))
                return "改写/润色「## 关联消息」中的气泡全文，保持原意，输出优化后的中文。";
            if (op.Contains("解释", StringComparison.Ordinal))
                return "解释「## 关联消息」中的气泡全文含义，用清晰中文说明。";
            // Verbs without a fixed template, such as 精简 or 扩写, are quoted verbatim into the
            // guide.
            return "按用户指令「" + op + "」直接处理「## 关联消息」中的气泡全文并给出结果；不要向用户再索要正文。";
        }
        // Word stems are matched, so both "translate" and "translation" hit; the English
        // translation guide always targets Chinese.
        if (op.Contains("translat", StringComparison.OrdinalIgnoreCase))
            return "Fully translate the cited bubble text under ## Referenced Messages into Chinese; keep meaning and tone; output only the translation.";
        if (op.Contains("summar", StringComparison.OrdinalIgnoreCase))
            return "Summarize the cited bubble text under ## Referenced Messages concisely.";
        if (op.Contains("rewrit", StringComparison.OrdinalIgnoreCase) || op.Contains("paraphrase", StringComparison.OrdinalIgnoreCase))
            return "Rewrite the cited bubble text under ## Referenced Messages; keep meaning.";
        return "Follow the user instruction \"" + op + "\" on the full cited text under ## Referenced Messages; do not ask the user to re-provide the text.";
    }

    /// <summary>
    /// Only U+4E00–U+9FFF counts, so text with only kana or full-width punctuation is treated as
    /// en.
    /// </summary>
    private static bool ContainsCjk(string? text)
        => !string.IsNullOrEmpty(text) && text.Any(c => c >= '\u4e00' && c <= '\u9fff');
}
