/*
 * Turns a model's raw text output into a RouterDecision for a habit step, and returns false when
 * no usable decision can be built. Output that does not start with '{' is taken as a plain direct
 * answer. Otherwise the JSON object is read field by field and its tool calls are collected. The
 * decision then goes to RoutingDecisionEnricher before the final call_tool and direct_answer
 * checks, and any exception while parsing becomes a false result.
 */
namespace Sydario.IntelligentRouting.Habit;

using System.Text.Json;
using Sydario.IntelligentRouting.Brain;

public static class HabitStepDecisionParser
{
    public static bool TryParse(string? inferenceOutput, string? userInput,
        out RouterDecision decision,
        IReadOnlyDictionary<string, List<string>>? labelExemplars = null)
    {
        // The out value is set before any early return, so it is never unassigned; a false result
        // after parsing began may leave it partly filled.
        decision = new RouterDecision();
        if (string.IsNullOrWhiteSpace(inferenceOutput))
            return false;

        var trimmed = inferenceOutput.Trim();
        // Only output that starts with a brace is parsed as JSON: "  Sure, done" becomes a direct
        // answer with confidence 0.8, while "{bad" reaches the parser and fails in the catch.
        if (!trimmed.StartsWith('{'))
        {
            decision.NextAction = "direct_answer";
            decision.DirectAnswer = trimmed;
            decision.Confidence = 0.8;
            return true;
        }

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;

            var nextAction = root.TryGetProperty("next_action", out var na)
                ? na.GetString()?.Trim() ?? string.Empty
                : string.Empty;

            // A reply like {"direct_answer":"Hi"} with no next_action is treated as direct_answer;
            // a non-empty next_action is never overridden here.
            if (root.TryGetProperty("direct_answer", out var da)
                && da.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(da.GetString())
                && string.IsNullOrWhiteSpace(nextAction))
            {
                nextAction = "direct_answer";
            }

            if (string.IsNullOrWhiteSpace(nextAction))
                return false;

            decision.NextAction = nextAction;

            if (root.TryGetProperty("confidence", out var conf) && conf.TryGetDouble(out var c))
                decision.Confidence = c;
            else
                decision.Confidence = 0.8;

            if (root.TryGetProperty("direct_answer", out var dir) && dir.ValueKind == JsonValueKind.String)
                decision.DirectAnswer = dir.GetString()?.Trim();

            if (root.TryGetProperty("ask_user", out var ask) && ask.ValueKind == JsonValueKind.String)
                decision.AskUser = ask.GetString()?.Trim();

            if (root.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
            {
                decision.ToolCalls = new List<ToolCallRequest>();
                foreach (var call in calls.EnumerateArray())
                {
                    // "tool" takes precedence over "name"; entries with neither, or with a blank
                    // value, are skipped without failing the whole parse.
                    var tool = call.TryGetProperty("tool", out var t)
                        ? t.GetString()
                        : call.TryGetProperty("name", out var n) ? n.GetString() : null;
                    if (string.IsNullOrWhiteSpace(tool))
                        continue;

                    var request = new ToolCallRequest { Tool = tool.Trim() };
                    // "params" is preferred over "arguments"; the dictionary is created whenever
                    // either key exists, so a non-object value leaves it empty rather than null.
                    if (call.TryGetProperty("params", out var p) || call.TryGetProperty("arguments", out p))
                    {
                        request.Params = new Dictionary<string, object>();
                        if (p.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in p.EnumerateObject())
                                request.Params[prop.Name] = JsonElementToObject(prop.Value) ?? string.Empty;
                        }
                    }

                    decision.ToolCalls.Add(request);
                }
            }

            // Enrichment runs before validation, so the checks below judge the enriched decision
            // rather than the raw model output.
            RoutingDecisionEnricher.Enrich(decision, userInput, labelExemplars);

            // A call_tool decision whose tool entries were all skipped is rejected.
            if (string.Equals(decision.NextAction, "call_tool", StringComparison.OrdinalIgnoreCase))
            {
                if (decision.ToolCalls is null || decision.ToolCalls.Count == 0)
                    return false;
            }

            if (string.Equals(decision.NextAction, "direct_answer", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(decision.DirectAnswer))
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Integers that fit in Int64 stay long (3 becomes 3L) and other numbers become double (2.5).
    /// Objects and arrays fall back to their raw JSON text, and JSON null maps to null, which the
    /// caller stores as an empty string.
    /// </summary>
    private static object? JsonElementToObject(JsonElement el)
    {
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.TryGetInt64(out var i) ? i : el.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => el.ToString()
        };
    }
}
