/*
 * Decides whether router output may be treated as a decision. Output is incomplete when generation
 * stopped for length, or when the text is not one balanced JSON object with nothing but whitespace
 * after it, optionally inside a code fence. Incomplete output is replaced by a placeholder
 * decision whose action is incomplete and whose trace starts with a fixed marker.
 * IsIncompleteDecision recognizes either signal.
 */
namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 路由小模型输出完整性检测：截断时禁止当作有效决策执行工具或模型。
/// </summary>
public static class RouterOutputCompleteness
{
    public const string IncompleteTraceMarker = "incomplete_router_json";

    public static bool IsLengthTruncated(string? doneReason)
    {
        // Compares the trimmed finish reason with length, ignoring case; a null reason gives
        // false.
        return string.Equals(doneReason?.Trim(), "length", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 已知 JSON 路由输出是否语法完整（至少一个平衡顶层对象）。
    /// 单独出现的 <c>{</c> 判为不完整。
    /// </summary>
    public static bool IsStructurallyCompleteJson(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var trimmed = raw.Trim();

        // ```json ... ```
        if (trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            // This drops the first line (the fence and any language tag) and everything from the
            // last fence on. On a single line nothing is dropped, and the opening fence stays
            // before the first brace, where the scan ignores it.
            var firstNl = trimmed.IndexOf('\n');
            if (firstNl > 0)
            {
                trimmed = trimmed[(firstNl + 1)..];
            }

            var closingFence = trimmed.LastIndexOf("```", StringComparison.Ordinal);
            if (closingFence >= 0)
            {
                trimmed = trimmed[..closingFence];
            }

            trimmed = trimmed.Trim();
        }

        // Anything before the first brace is ignored, such as prose ahead of the object.
        var start = trimmed.IndexOf('{');
        if (start < 0)
        {
            return false;
        }

        // Braces inside strings are skipped. Example: {"a":"}"} stays at depth 1 through the
        // quoted brace and returns true at the final }.
        var depth = 0;
        var inString = false;
        var escape = false;

        for (var i = start; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            if (inString)
            {
                if (escape)
                {
                    escape = false;
                    continue;
                }

                if (c == '\\')
                {
                    escape = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
                continue;
            }

            if (c == '{')
            {
                depth++;
                continue;
            }

            if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    // 平衡闭合后仍有非空白字符 ⇒ 非单对象整段
                    for (var j = i + 1; j < trimmed.Length; j++)
                    {
                        if (!char.IsWhiteSpace(trimmed[j]))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                if (depth < 0)
                {
                    return false;
                }
            }
        }

        // Reached when the text ends while the depth is still above zero. Example: {"a":{} ends at
        // depth 1.
        return false;
    }

    /// <summary>
    /// 实际内容截断 或 TruncateHead 后残 JSON → 视为不完整
    /// </summary>
    public static bool LooksIncomplete(string? raw, string? doneReason = null)
    {
        // Either signal alone is enough. The parser calls this without doneReason, so there only
        // the structure counts.
        return IsLengthTruncated(doneReason) || !IsStructurallyCompleteJson(raw);
    }

    public static bool IsIncompleteDecision(RouterDecision? decision)
    {
        if (decision is null)
        {
            return false;
        }

        if (string.Equals(decision.NextAction, "incomplete", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This also catches decisions marked by ValidateDecision, whose trace carries the marker.
        return decision.ReasoningTrace?.Contains(IncompleteTraceMarker, StringComparison.Ordinal) == true;
    }

    public static RouterDecision CreateIncompletePlaceholder(string? rawSnippet)
    {
        var snippet = (rawSnippet ?? string.Empty).Trim();
        // A 300-character fragment keeps its first 120 characters followed by an ellipsis.
        if (snippet.Length > 120)
        {
            snippet = snippet[..120] + "…";
        }

        return new RouterDecision
        {
            NextAction = "incomplete",
            DirectAnswer = null,
            ToolCalls = null,
            ModelCall = null,
            AskUser = null,
            Understanding = "路由输出被截断或不完整，拒绝采纳残缺决策",
            ReasoningTrace = $"{IncompleteTraceMarker}" + (string.IsNullOrEmpty(snippet) ? "" : $": {snippet}"),
            Confidence = 0.0
        };
    }
}
