/*
 * Detects a router decision whose direct_answer is empty, only punctuation, or a known placeholder
 * sentence, and fills it. EnsureContentAsync first gates on NeedsContent, then asks Ollama for one
 * short reply and screens that reply. If the reply is unusable, the model is unavailable, or the
 * call throws, it writes a fixed persona-aware greeting instead. Separately, regexes classify
 * short greeting, thanks and farewell messages for the social fast path.
 */
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Prompt.Pack;
using System.Text.RegularExpressions;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 快速路径：检测空 / 占位符的 direct_answer，仅调用 Ollama 补全，失败时给友好兜底。
/// </summary>
public static class DirectAnswerCompleter
{
    public const string LegacyEmptyPlaceholder = "我理解您的问题，但暂时无法给出完整回复。";

    /// <summary>
    /// Text is treated as a placeholder if it contains any of these sentences, so a longer answer
    /// that embeds one is also rejected.
    /// </summary>
    private static readonly string[] PlaceholderMarkers =
    [
        LegacyEmptyPlaceholder,
        "抱歉，我无法确定需要调用哪些工具。",
        "抱歉，我无法构建大模型调用请求。",
        "抱歉，我无法构建完整的大模型调用请求。",
        "抱歉，我理解您的问题，但无法生成完整回复。",
        "抱歉，我遇到了一些问题，请稍后再试。",
        "抱歉，我在处理您的请求时遇到了问题。"
    ];

    /// <summary>规则分类：招呼 / 致谢 / 告别。</summary>
    private static readonly Regex GreetingPattern = new(
        @"^(你好|您好|嗨|哈喽|早安|午安|晚安|早上好|下午好|晚上好|hello|hi|hey|good\s*(morning|afternoon|evening)|howdy)[啊阿呀哦嗯]*[\s!！。.~～]*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ThanksPattern = new(
        @"^(谢谢|感谢|多谢|thanks|thank\s*you|thx)[\s!！。.~～]*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ByePattern = new(
        @"^(再见|拜拜|回见|bye|goodbye|see\s*you)[\s!！。.~～]*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>问候 + 尾缀；长度上限避免把「你好…规划」当纯招呼。</summary>
    private static readonly Regex GreetingOnlyCompoundPattern = new(
        @"^(?:(?:你好|您好|嗨|哈喽|早安|午安|晚安|早上好|中午好|下午好|晚上好|在吗|hello|hi|hey|howdy|good\s*(?:morning|afternoon|evening))[\s,，!！。.~～啊阿呀哦嗯呢吧]*)+$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns false for a null decision or any NextAction other than exactly "direct_answer", so
    /// EnsureContentAsync leaves those decisions untouched.
    /// </summary>
    public static bool NeedsContent(RouterDecision? decision)
    {
        if (decision == null || decision.NextAction != "direct_answer")
        {
            return false;
        }

        return IsMissingOrPlaceholder(decision.DirectAnswer);
    }

    public static bool IsMissingOrPlaceholder(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var trimmed = text.Trim();
        // Input such as "..." or "？！" consists only of punctuation and whitespace, so it counts as
        // missing.
        if (trimmed.All(c => char.IsPunctuation(c) || char.IsWhiteSpace(c) || char.IsSymbol(c)))
        {
            return true;
        }

        return PlaceholderMarkers.Any(m =>
            string.Equals(trimmed, m, StringComparison.Ordinal) ||
            trimmed.Contains(m, StringComparison.Ordinal));
    }

    /// <summary>
    /// 本地短句补全已禁用：招呼 / 致谢 / 告别统一交 LLM 自然生成。
    /// </summary>
    public static string? TryLocalCompletion(string userInput) => null;

    /// <summary>快速路径社交纯消息；由 router/LLM 自然生成，不调用本地固定话术。</summary>
    public static bool IsSocialFastPathUtterance(string? userInput)
    {
        // Null becomes empty and input is trimmed, so " hi " matches while blank input is never
        // social.
        var input = (userInput ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(input))
        {
            return false;
        }

        return IsGreetingUtterance(input) || ThanksPattern.IsMatch(input) || ByePattern.IsMatch(input);
    }

    private static bool IsGreetingUtterance(string input)
    {
        return GreetingPattern.IsMatch(input) || IsGreetingOnlyCompound(input);
    }

    private static bool IsGreetingOnlyCompound(string input)
    {
        // Messages longer than 36 characters are not treated as greeting-only, even when the
        // compound pattern would match them.
        if (input.Length > 36)
        {
            return false;
        }

        return GreetingOnlyCompoundPattern.IsMatch(input);
    }

    /// <summary>Ollama 失败时的兜底问候（不用于「你好！」这类 happy path）。</summary>
    public static string GetFriendlyFallback(string userInput, PersonaContext? persona = null)
    {
        // Any CJK ideograph selects Chinese. A persona with a non-blank UserAddress gets the most
        // personal wording, a persona without one gets its AgentName only, and no persona gets a
        // generic line.
        var zh = ContainsCjk(userInput ?? string.Empty);
        if (persona != null && !string.IsNullOrWhiteSpace(persona.UserAddress))
        {
            if (!zh)
            {
                return $"Hi {persona.UserAddress}! I'm {persona.AgentName}. How can I help?";
            }

            return $"{persona.UserAddress}，你好！我是 {persona.AgentName}，有什么可以帮你的？";
        }

        if (persona != null)
        {
            if (!zh)
            {
                return $"Hello! I'm {persona.AgentName}. How can I help you today?";
            }

            return $"你好！我是 {persona.AgentName}，有什么可以帮你的？";
        }

        if (!zh)
        {
            return "Hello! How can I help you today?";
        }

        return "你好！有什么可以帮你的？";
    }

    public static async Task<bool> EnsureContentAsync(
        RouterDecision? decision,
        string? userInput,
        IOllamaInferenceManager? ollamaManager,
        Func<Task<string?>>? resolveModelNameAsync,
        IWslContainerdLogger logger,
        CancellationToken cancellationToken = default,
        PersonaContext? persona = null,
        IPromptPackService? promptPack = null)
    {
        if (!NeedsContent(decision))
        {
            return false;
        }

        // Without both a manager and a model resolver, no model call is made and the method goes
        // straight to the fallback.
        if (ollamaManager != null && resolveModelNameAsync != null)
        {
            try
            {
                var modelName = await resolveModelNameAsync();
                if (!string.IsNullOrWhiteSpace(modelName))
                {
                    var lang = ContainsCjk(userInput ?? string.Empty) ? "zh" : "en";
                    // A prompt pack, if given, supplies the system text. Otherwise an inline
                    // English or Chinese instruction is built, chosen by the same CJK check.
                    var systemPrompt = promptPack != null
                        ? promptPack.FormatDirectCompleteRole(persona, lang)
                        : (persona == null
                            ? PromptPackDefaults.DirectCompleteRoleGenericEn.TrimEnd() + " Do not output JSON."
                            : lang == "zh"
                                ? $"你是 {persona.AgentName}，语气自然、像熟人助手。用用户的语言，自然地用一句简短有用的话回复。不要输出 JSON。"
                                : $"You are {persona.AgentName}. Speak naturally like a helpful friend. Reply naturally in the user's language with one short helpful sentence. Do not output JSON.");

                    // Sends a single generate prompt of system text plus "\nUser: " and the
                    // trimmed input, capped at 96 predicted tokens.
                    var request = new OllamaGenerateRequest
                    {
                        Model = modelName!,
                        Prompt = systemPrompt.TrimEnd() + "\nUser: " + (userInput ?? string.Empty).Trim(),
                        Temperature = 0.5f,
                        NumPredict = 96,
                        Think = false,
                        Scenario = "直接回答补全"
                    };

                    var response = await ollamaManager.GenerateTextAsync(request, null);
                    // The token is not passed to GenerateTextAsync, so a cancellation is only
                    // observed here, after the call returns.
                    cancellationToken.ThrowIfCancellationRequested();

                    var content = response.Response?.Trim();
                    // Rejects blank or placeholder replies, replies containing "生成失败", and replies
                    // mentioning both "model" and "not found" such as a missing-model message. All
                    // of these fall through to the fallback.
                    if (!string.IsNullOrWhiteSpace(content) &&
                        !IsMissingOrPlaceholder(content) &&
                        !content.Contains("生成失败", StringComparison.Ordinal) &&
                        !(content.Contains("model", StringComparison.OrdinalIgnoreCase) &&
                          content.Contains("not found", StringComparison.OrdinalIgnoreCase)))
                    {
                        // If the model echoed JSON such as {"direct_answer":"Hi there"}, only "Hi
                        // there" is kept. When extraction fails, the raw reply is used.
                        if (content.StartsWith('{') &&
                            content.Contains("direct_answer", StringComparison.OrdinalIgnoreCase))
                        {
                            var extracted = TryExtractDirectAnswerField(content);
                            if (!string.IsNullOrWhiteSpace(extracted))
                            {
                                content = extracted;
                            }
                        }

                        // NeedsContent already returned true, so decision is non-null here.
                        decision!.DirectAnswer = content;
                        logger.LogInformation("direct_answer 已由 Ollama 轻量补全");
                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning("Ollama 补全 direct_answer 失败: {Error}", ex.Message);
            }
        }

        // Returns true because the decision was modified, whether by the model or by the fallback.
        decision!.DirectAnswer = GetFriendlyFallback(userInput ?? string.Empty, persona);
        logger.LogWarning("direct_answer 使用友好兜底回复（仅 LLM 失败时的最后手段，非招呼 happy path）");
        return true;
    }

    /// <summary>
    /// The capture accepts backslash escapes, so "Say \"hi\"" is read whole. Afterwards only \n
    /// becomes a space and \" becomes a quote; other escapes such as \t remain literal.
    /// </summary>
    private static string? TryExtractDirectAnswerField(string jsonLike)
    {
        var match = Regex.Match(
            jsonLike,
            """
            "direct_answer"\s*:\s*"((?:\\.|[^"])*)"
            """,
            RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value.Replace("\\n", " ").Replace("\\\"", "\"").Trim();
    }

    private static bool ContainsCjk(string text)
    {
        // Only the CJK Unified Ideographs block counts, so kana-only input such as "こんにちは" is
        // treated as English.
        return text.Any(c => c is >= '\u4e00' and <= '\u9fff');
    }
}
