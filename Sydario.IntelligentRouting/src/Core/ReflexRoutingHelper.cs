/*
 * Turns raw reflex-model output into the reply text a user sees. Plain text is returned as is. For
 * JSON, a non-blank direct_answer is taken first. Otherwise only a next_action of direct_answer is
 * accepted; it is enriched through RoutingDecisionEnricher with the user input and optional label
 * exemplars, and a canned greeting is used when enrichment yields no answer.
 */
using System.Text.Json;
using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Core;

/// <summary>
/// 反射/条件推断产出解析：剥离 SFT/LoRA 尾注，得到用户可见回复。
/// </summary>
public static class ReflexRoutingHelper
{
    /// <summary>
    /// 解析反射推断产出为用户可见文本；可识别 JSON / 裸文本。
    /// </summary>
    public static bool TryParseToUserText(
        string inferenceOutput,
        string userInput,
        out string userText,
        IReadOnlyDictionary<string, List<string>>? labelExemplars = null)
    {
        userText = string.Empty;
        if (string.IsNullOrWhiteSpace(inferenceOutput))
            return false;

        var trimmed = inferenceOutput.Trim();

        // 裸文本（非 JSON）可直接作为答复
        if (!trimmed.StartsWith('{'))
        {
            userText = trimmed;
            return true;
        }

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;

            // 反射推断优先：direct_answer 字段最直接（跳过 next_action 枚举校验）
            if (root.TryGetProperty("direct_answer", out var da)
                && da.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(da.GetString()))
            {
                userText = da.GetString()!.Trim();
                return true;
            }

            if (!root.TryGetProperty("next_action", out var naProp))
                return false;

            // GetString throws if next_action is not a JSON string or null, and the catch below
            // turns that into false.
            var nextAction = naProp.GetString() ?? string.Empty;
            if (nextAction != "direct_answer")
                return false;

            // Confidence defaults to 0.85 when the JSON omits it. A non-numeric value throws, and
            // the method returns false.
            var enrichTemp = new RouterDecision
            {
                NextAction = nextAction,
                Confidence = root.TryGetProperty("confidence", out var confProp) ? confProp.GetDouble() : 0.85
            };
            RoutingDecisionEnricher.Enrich(enrichTemp, userInput, labelExemplars);

            userText = string.IsNullOrWhiteSpace(enrichTemp.DirectAnswer)
                ? BuildGreetingFallback(userInput)
                : enrichTemp.DirectAnswer!.Trim();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>解析失败时的安全寒暄回退（含「你」或「好」时回中文）。</summary>
    private static string BuildGreetingFallback(string userInput)
    {
        // Blank input, or input containing 你 or 好, gets the Chinese greeting; any other input gets
        // the English one.
        if (string.IsNullOrWhiteSpace(userInput))
            return "你好！有什么可以帮你的吗？";

        // 中文输入倾向回退中文句式，否则回英文
        return userInput.Contains('你') || userInput.Contains('好')
            ? "你好！有什么可以帮你的吗？"
            : "Hi! How can I help you today?";
    }
}
