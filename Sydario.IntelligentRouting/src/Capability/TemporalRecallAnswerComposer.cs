/*
 * Builds a fixed, non-generated reply for a "what did we talk about then" turn from the tool
 * results already held in the thinking context. A conversation-recall digest comes first, with a
 * date-range header if needed, then a related-memories line. A memory-stats digest, when present,
 * replaces everything else. Returns null when no usable text exists, so the caller can fall back
 * to other handling.
 */
using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// Deterministic grounded answer for temporal conversation recall turns.
/// Prefers conversation-time digest over memory-only retrieval.
/// </summary>
public static class TemporalRecallAnswerComposer
{
    public static string? TryCompose(ThinkingContext context, string locale)
    {
        if (context?.ToolResults == null || context.ToolResults.Count == 0)
            return null;

        // Only the exact locale "zh" selects Chinese. A value such as "zh-CN" gets English.
        var zh = locale == "zh";
        var parts = new List<string>();
        var rangeLine = FormatRange(context, zh);

        // `LastOrDefault` picks the most recent successful recall that did not report an empty
        // result.
        var convRecall = context.ToolResults.LastOrDefault(r =>
            r.Success &&
            string.Equals(r.ToolName, "conversation_recall", StringComparison.OrdinalIgnoreCase) &&
            !CapabilityBoundGate.IsNoConversationFound(r));
        if (convRecall != null)
        {
            var digest = PreferDigest(convRecall);
            if (!string.IsNullOrWhiteSpace(digest))
            {
                // A digest that already contains the Chinese range marker is added without the
                // header, so the range is not printed twice.
                if (!string.IsNullOrEmpty(rangeLine) &&
                    digest.Contains("时间段 [", StringComparison.Ordinal))
                    parts.Add(digest.Trim());
                else
                {
                    if (!string.IsNullOrEmpty(rangeLine))
                        parts.Add(rangeLine);
                    parts.Add(digest.Trim());
                }
            }
            else if (!string.IsNullOrEmpty(rangeLine))
                parts.Add(rangeLine);
        }
        else if (!string.IsNullOrEmpty(rangeLine))
            parts.Add(rangeLine);

        var mem = context.ToolResults.LastOrDefault(r =>
            r.Success &&
            string.Equals(r.ToolName, "memory_retrieval", StringComparison.OrdinalIgnoreCase) &&
            !CapabilityBoundGate.IsNoMemoryFound(r));
        if (mem != null)
        {
            var digest = PreferDigest(mem);
            if (!string.IsNullOrWhiteSpace(digest) &&
                !digest.Contains("no_memory_found", StringComparison.OrdinalIgnoreCase))
                parts.Add(zh ? $"相关记忆：{digest.Trim()}" : $"Related memories: {digest.Trim()}");
        }

        // A stats digest returns straight away and discards the recall and memory parts built
        // above.
        var stats = context.ToolResults.LastOrDefault(r =>
            r.Success && string.Equals(r.ToolName, "memory_stats", StringComparison.OrdinalIgnoreCase));
        if (stats != null)
        {
            var digest = PreferDigest(stats);
            if (!string.IsNullOrWhiteSpace(digest))
                return digest.Trim();
        }

        if (parts.Count == 0)
            return null;

        return string.Join(Environment.NewLine, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    private static string FormatRange(ThinkingContext context, bool zh)
    {
        var start = context.TemporalRangeStart;
        var end = context.TemporalRangeEnd;
        if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
            return string.Empty;
        // Timestamps that start with a digit are cut to their first 10 characters (the yyyy-MM-dd
        // part). The range is shown half-open, as [start, end).
        start = TruncateIsoDate(start);
        end = TruncateIsoDate(end);
        return zh
            ? $"这是时间段 [{start}, {end}) 的对话回顾："
            : $"Here is what we discussed in [{start}, {end}):";
    }

    private static string TruncateIsoDate(string raw)
    {
        if (raw.Length >= 10 && char.IsDigit(raw[0]))
            return raw[..10];
        return raw;
    }

    /// <summary>
    /// Tries the dictionary `digest_text` first, then `Summary`, then `Content`. Text beginning
    /// with "System.Collections." is skipped because it is a collection's type name from a default
    /// `ToString`, not real content.
    /// </summary>
    private static string PreferDigest(ToolExecutionResult r)
    {
        if (r.Data is Dictionary<string, object> dict &&
            dict.TryGetValue("digest_text", out var dt) && dt != null &&
            !string.IsNullOrWhiteSpace(dt.ToString()))
            return dt.ToString()!;

        if (!string.IsNullOrWhiteSpace(r.Summary) &&
            !r.Summary.StartsWith("System.Collections.", StringComparison.Ordinal))
            return r.Summary;
        if (!string.IsNullOrWhiteSpace(r.Content) &&
            !r.Content.StartsWith("System.Collections.", StringComparison.Ordinal))
            return r.Content;

        return string.Empty;
    }
}
