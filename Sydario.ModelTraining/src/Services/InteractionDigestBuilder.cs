/*
 * Summarises the interaction events around one turn into a small dictionary of counters and action
 * names, then turns that digest into a training-weight multiplier. Build filters events to a
 * window around an optional anchor, classifies each action, and returns boxed ints plus a list of
 * names. WeightMultiplier reads the counters back through GetInt, which also accepts longs,
 * numeric strings and JsonElements.
 */
using System.Text.Json;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// Build reads only Action, PayloadJson and TimestampUtc from each row.
/// </summary>
public sealed class InteractionEventRow
{
    public string Category { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string? SessionId { get; set; }
}

/// <summary>
/// 将会话内的交互事件聚合为短摘要，并据此计算训练样本权重。
/// </summary>
public static class InteractionDigestBuilder
{
    public static Dictionary<string, object> Build(IReadOnlyList<InteractionEventRow>? events, DateTime? turnAnchorUtc = null)
    {
        // A null list behaves like an empty one: every counter and event_count come out as 0.
        var all = events?.ToList() ?? new List<InteractionEventRow>();
        var window = all;
        if (turnAnchorUtc.HasValue)
        {
            // The window runs from 30 minutes before to 5 minutes after the anchor, with both ends
            // inclusive; an anchor of 10:00 keeps 09:30 through 10:05. DateTime comparison looks
            // only at ticks and ignores Kind, so the anchor and the timestamps must share a time
            // base.
            var start = turnAnchorUtc.Value.AddMinutes(-30);
            var end = turnAnchorUtc.Value.AddMinutes(5);
            window = all.Where(e => e.TimestampUtc >= start && e.TimestampUtc <= end).ToList();
            // If no event falls inside the window, the whole list is used instead of producing an
            // empty digest.
            if (window.Count == 0)
            {
                window = all;
            }
        }

        var toolOk = 0;
        var toolFail = 0;
        var reflexHit = 0;
        var reflexBlocked = 0;
        var feedbackUp = 0;
        var feedbackDown = 0;
        var actions = new List<string>();

        foreach (var row in window)
        {
            var action = row.Action ?? string.Empty;
            // Every action in the window is recorded, including ones that no counter tracks.
            actions.Add(action);

            if (string.Equals(action, "tool.completed", StringComparison.OrdinalIgnoreCase))
            {
                // Each tool.completed row counts exactly once, as either ok or fail.
                if (IsToolSuccess(row.PayloadJson))
                {
                    toolOk++;
                }
                else
                {
                    toolFail++;
                }

                continue;
            }

            // Template fills are counted as reflex hits as well.
            if (string.Equals(action, "reflex.hit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "reflex.template_fill", StringComparison.OrdinalIgnoreCase))
            {
                reflexHit++;
                continue;
            }

            if (string.Equals(action, "reflex.blocked", StringComparison.OrdinalIgnoreCase))
            {
                reflexBlocked++;
                continue;
            }

            if (string.Equals(action, "feedback.up", StringComparison.OrdinalIgnoreCase))
            {
                feedbackUp++;
                continue;
            }

            if (string.Equals(action, "feedback.down", StringComparison.OrdinalIgnoreCase))
            {
                feedbackDown++;
            }
        }

        // Counters are stored as boxed ints, and actions keeps at most 12 distinct names, treating
        // names that differ only by case as duplicates.
        return new Dictionary<string, object>
        {
            ["event_count"] = window.Count,
            ["tool_ok"] = toolOk,
            ["tool_fail"] = toolFail,
            ["reflex_hit"] = reflexHit,
            ["reflex_blocked"] = reflexBlocked,
            ["feedback_up"] = feedbackUp,
            ["feedback_down"] = feedbackDown,
            ["actions"] = actions.Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList()
        };
    }

    /// <summary>
    /// Example: a correct sample with tool_fail 2 and reflex_hit 1 gives 0.85 × 1.10 = 0.935. An
    /// incorrect sample with a reflex hit gives 0.75, and a digest with neither counter set gives
    /// 1.
    /// </summary>
    public static float WeightMultiplier(IReadOnlyDictionary<string, object>? digest, bool isCorrect)
    {
        if (digest == null || digest.Count == 0)
        {
            return 1f;
        }

        var multiplier = 1f;
        var toolFail = GetInt(digest, "tool_fail");
        var reflexHit = GetInt(digest, "reflex_hit");

        if (isCorrect && toolFail > 0)
        {
            multiplier *= 0.85f;
        }

        if (isCorrect && reflexHit > 0)
        {
            multiplier *= 1.10f;
        }

        if (!isCorrect && reflexHit > 0)
        {
            multiplier *= 0.75f;
        }

        // Bounds the result to the range 0.5 to 1.3; the products above range from 0.75 to 1.10.
        return Math.Clamp(multiplier, 0.5f, 1.3f);
    }

    private static bool IsToolSuccess(string? payloadJson)
    {
        // A missing payload, malformed JSON, a non-object root, a missing success key, or a
        // non-bool, non-string value all count as success. Only a JSON false, or a string that
        // does not parse to true (such as "False" or "no"), counts as a failure.
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return true;
        }

        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            if (doc.RootElement.TryGetProperty("success", out var successEl))
            {
                return successEl.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => bool.TryParse(successEl.GetString(), out var parsed) && parsed,
                    _ => true
                };
            }
        }
        catch
        {
        }

        return true;
    }

    private static int GetInt(IReadOnlyDictionary<string, object> dig, string key)
    {
        if (!dig.TryGetValue(key, out var value) || value == null)
        {
            return 0;
        }

        // Build stores int; long, numeric string and JsonElement cover other representations of
        // the same counter, and anything else reads as 0.
        return value switch
        {
            int intValue => intValue,
            long longValue => (int)longValue,
            string strValue when int.TryParse(strValue, out var parsed) => parsed,
            System.Text.Json.JsonElement jsonElement when jsonElement.TryGetInt32(out var fromJson) => fromJson,
            _ => 0
        };
    }
}
