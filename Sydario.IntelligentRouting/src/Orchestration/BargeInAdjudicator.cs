/*
 * Sorts a user message that arrives while an earlier intent is still active into one of three
 * outcomes: cancel the active intent, inject the message into it, or spawn a parallel intent.
 * Decide runs a fixed sequence of checks: forced or stop wording, the active intent's kind, fresh
 * greetings, correction wording, new-topic wording, short or comma text, and token overlap, then
 * falls back to inject. The first check that hits decides, so order matters: "算了，不对" cancels
 * because stop words are tested before correction words. LooksLikeFreshGreeting and
 * CountTokenOverlap serve as helpers to Decide, and the static keyword arrays are only read.
 */
namespace Sydario.IntelligentRouting.Orchestration;

/// <summary>插话裁定策略（候选意图 + 裁定）</summary>
public static class BargeInAdjudicator
{
    /// <summary>
    /// Any stop word found anywhere in the message cancels, and this outranks every other check.
    /// </summary>
    private static readonly string[] StopKeywords =
    [
        "停止", "停下", "别说了", "取消", "算了", "不用了", "闭嘴",
        "stop", "cancel", "nevermind", "shut up"
    ];

    private static readonly string[] CorrectionKeywords =
    [
        "不对", "不是", "我是说", "改成", "纠正", "搞错了", "错了",
        "actually", "i meant", "rather"
    ];

    private static readonly string[] ParallelKeywords =
    [
        "另外问", "换个话题", "问个新问题", "另一个问题", "顺便问下无关",
        "new topic", "unrelated"
    ];

    /// <summary>
    /// Null newUserText is treated as empty; empty text matches no keyword or greeting and reaches
    /// the length test, so it is injected. A null activeKind skips the presence and greeting rule,
    /// and null or blank activeUserText skips the overlap test.
    /// </summary>
    public static BargeInDecision Decide(string? activeUserText, string? newUserText,
                                         bool forceStop = false,
                                         DialogueIntentKind? activeKind = null)
    {
        var text = (newUserText ?? string.Empty).Trim();
        // Substring matching: short English keywords can hit inside longer words, e.g. "rather"
        // inside "whether".
        var lower = text.ToLowerInvariant();

        // Only this branch sets UserForceStop.
        if (forceStop || StopKeywords.Any(k => lower.Contains(k, StringComparison.OrdinalIgnoreCase)))
        {
            return new BargeInDecision
            {
                Action = BargeInAction.CancelActive,
                Reason = "强制停止语义",
                RelatedToActiveIntent = true,
                UserForceStop = true
            };
        }

        // Assistant-initiated presence or greeting turns are always cancelled by any user message.
        if (activeKind is DialogueIntentKind.Presence or DialogueIntentKind.Greeting)
        {
            return new BargeInDecision
            {
                Action = BargeInAction.CancelActive,
                Reason = "用户发言，取消主动开场",
                RelatedToActiveIntent = false
            };
        }

        // Runs before the correction test, so "hi, actually" cancels instead of injecting, since
        // it starts with "hi,".
        if (LooksLikeFreshGreeting(text))
        {
            return new BargeInDecision
            {
                Action = BargeInAction.CancelActive,
                Reason = "问候开场，新开对话轮次",
                RelatedToActiveIntent = false
            };
        }

        if (CorrectionKeywords.Any(k => lower.Contains(k, StringComparison.OrdinalIgnoreCase)))
        {
            return new BargeInDecision
            {
                Action = BargeInAction.Inject,
                Reason = "纠正类输入，注入当前意图",
                RelatedToActiveIntent = true
            };
        }

        if (ParallelKeywords.Any(k => lower.Contains(k, StringComparison.OrdinalIgnoreCase)))
        {
            return new BargeInDecision
            {
                Action = BargeInAction.SpawnParallel,
                Reason = "明确新话题",
                RelatedToActiveIntent = false
            };
        }

        // Short text (40 characters or fewer) or any comma is folded into the active intent, so
        // the overlap test below only sees longer comma-free text.
        if (text.Length <= 40 || text.Contains('，') || text.Contains(','))
        {
            return new BargeInDecision
            {
                Action = BargeInAction.Inject,
                Reason = "默认注入（保守）",
                RelatedToActiveIntent = true
            };
        }

        // Zero shared tokens with the active text, and over 12 characters, suggests an unrelated
        // topic.
        if (!string.IsNullOrWhiteSpace(activeUserText)
            && CountTokenOverlap(activeUserText!, text) == 0
            && text.Length > 12)
        {
            return new BargeInDecision
            {
                Action = BargeInAction.SpawnParallel,
                Reason = "词汇重叠为 0，尝试并行",
                RelatedToActiveIntent = false
            };
        }

        // Reached by longer comma-free text that shares at least one token with the active text,
        // or when there is no active text.
        return new BargeInDecision
        {
            Action = BargeInAction.Inject,
            Reason = "默认注入",
            RelatedToActiveIntent = true
        };
    }

    public static bool LooksLikeFreshGreeting(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        // Longer text is not treated as a greeting even if it starts with one.
        if (t.Length == 0 || t.Length > 48)
            return false;

        string[] greetings =
        {
            "你好", "您好", "哈喽", "嗨", "早上好", "中午好", "下午好", "晚上好",
            "早安", "午安", "晚安", "在吗",
            "hello", "hi", "hey", "good morning", "good afternoon", "good evening"
        };

        var lower = t.ToLowerInvariant();
        // The last clause accepts a CJK greeting followed by anything, e.g. "你好啊". For an ASCII
        // greeting the next character must not be a letter: "history" fails because 's' follows
        // "hi". This clause checks the untouched text case-sensitively.
        return greetings.Any(g => lower.Equals(g, StringComparison.OrdinalIgnoreCase)
                                  || lower.StartsWith(g + "，", StringComparison.OrdinalIgnoreCase)
                                  || lower.StartsWith(g + ",", StringComparison.OrdinalIgnoreCase)
                                  || lower.StartsWith(g + " ", StringComparison.OrdinalIgnoreCase)
                                  || lower.StartsWith(g + "!", StringComparison.OrdinalIgnoreCase)
                                  || lower.StartsWith(g + "！", StringComparison.OrdinalIgnoreCase)
                                  || (t.StartsWith(g, StringComparison.Ordinal)
                                      && (!char.IsAsciiLetter(g[^1]) || t.Length == g.Length || !char.IsAsciiLetter(t[g.Length]))));
    }

    private static int CountTokenOverlap(string a, string b)
    {
        // Splits only on whitespace and the listed punctuation, so unspaced Chinese stays one
        // token per clause, and tokens under two characters are dropped.
        static IEnumerable<string> Tokens(string s)
            => s.ToLowerInvariant()
                .Split([' ', '\t', '\r', '\n', '，', ',', '。', '？', '?', '！', '!'],
                    StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.Length >= 2);

        var setA = new HashSet<string>(Tokens(a));
        // Counts repeats in b, so "go go" against "go" gives 2.
        return Tokens(b).Count(setA.Contains);
    }
}
