/*
 * Keeps pure relative-date questions on the date_resolve tool with numeric parameters, and lets a
 * replanning round skip a repeated date_resolve when earlier successful results already cover it.
 * TryCorrect exits for other input, when a date_resolve fact is flagged, or when a date_resolve
 * call already has an integer offset. Otherwise it fills parameters into an existing date_resolve
 * call or replaces the plan with one date_resolve call built by RelativeDateOffsetParser.
 * TryPreferDirectAnswerFromMatchingFacts works the other way, turning a plan made only of
 * date_resolve calls into direct_answer when the successful results match each planned offset and
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.SystemClock;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 相对日历（「X 天后」类）必须走确定性 <c>date_resolve</c> 工具，禁止主线直接回答或误调其他工具。
/// 在 small-job 产出后、执行前做最终纠正。
/// </summary>
public static class RelativeDateDecisionGuard
{
    public static bool TryCorrect(RouterDecision decision, string? userInput, bool hasDateResolveFact = false)
    {
        if (decision == null)
            return false;

        var text = userInput?.Trim() ?? string.Empty;
        if (!RelativeDateIntent.IsPureRelativeDateCalculation(text))
            return false;

        // 重规划轮已带回 date_resolve 事实：禁止再报「参数优先」、禁止把事实当用户输入再算一次。
        if (hasDateResolveFact)
            return false;

        // A date_resolve call whose offset parses as an integer is taken as correct, so its params
        // are not refilled from the input.
        if (HasStructuredDateResolve(decision))
            return false;

        // NeedsCorrection is false when a date_resolve call is planned, in which case only its
        // params are filled and true is reported; other tools that are neither memory nor
        // system_datetime also reach here and are left untouched.
        if (!NeedsCorrection(decision))
        {
            if (IsDateResolveCall(decision))
            {
                FillDateResolveParams(decision, text);
                return true;
            }
            return false;
        }

        decision.NextAction = "call_tool";
        decision.DirectAnswer = null;
        // A generic date_inquiry label becomes relative_date; any other non-blank label is kept.
        decision.Understanding = string.IsNullOrWhiteSpace(decision.Understanding)
            || string.Equals(decision.Understanding, "date_inquiry", StringComparison.OrdinalIgnoreCase)
                ? "relative_date"
                : decision.Understanding;
        decision.Confidence = Math.Max(decision.Confidence ?? 0, 0.92);
        // Every planned call is dropped for one date_resolve call whose params come from the
        // parser.
        decision.ToolCalls = new List<ToolCallRequest>
        {
            new()
            {
                Tool = "date_resolve",
                Params = RelativeDateOffsetParser.BuildToolParams(text),
                Reason = "relative_date_guard: force structured date_resolve"
            }
        };
        decision.ModelCall = null;
        decision.AskUser = null;

        return true;
    }

    /// <summary>
    /// 当前轮是否已有成功的 date_resolve 事实（排除 cannot_resolve）。
    /// </summary>
    public static bool HasSuccessfulDateResolveFact(IEnumerable<ToolExecutionResult>? toolResults)
    {
        if (toolResults == null)
            return false;

        // A result counts only when it succeeded, is named date_resolve and has no cannot_resolve
        // marker.
        return toolResults.Any(r =>
            r.Success
            && string.Equals(r.ToolName, "date_resolve", StringComparison.OrdinalIgnoreCase)
            && !IsCannotResolveContent(r));
    }

    /// <summary>
    /// 主线规划了 <c>date_resolve</c>，但当前轮已有事实与规划 params 同 offset（或同参数）时，直接答、跳过工具。
    /// </summary>
    public static bool TryPreferDirectAnswerFromMatchingFacts(
        RouterDecision decision,
        string? userInput,
        IEnumerable<ToolExecutionResult>? toolResults)
    {
        if (decision == null || !string.Equals(decision.NextAction, "call_tool", StringComparison.OrdinalIgnoreCase))
            return false;

        if (decision.ToolCalls == null || decision.ToolCalls.Count == 0 || !HasSuccessfulDateResolveFact(toolResults))
            return false;

        var dateResolveCalls = decision.ToolCalls
            .Where(t => string.Equals(t.Tool, "date_resolve", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Mixed plans are kept: if any call is not date_resolve, tools still have to run.
        if (dateResolveCalls.Count == 0 || dateResolveCalls.Count != decision.ToolCalls.Count)
            return false;

        var facts = toolResults!
            .Where(r => r.Success
                        && string.Equals(r.ToolName, "date_resolve", StringComparison.OrdinalIgnoreCase)
                        && !IsCannotResolveContent(r))
            .ToList();

        foreach (var call in dateResolveCalls)
        {
            // A call with no params falls back to params parsed from the user input.
            var plannedParams = call.Params is { Count: > 0 }
                ? call.Params
                : RelativeDateOffsetParser.BuildToolParams(userInput);
            // One uncovered call keeps the whole tool plan.
            if (!IsCoveredByExistingFact(plannedParams, facts))
                return false;
        }

        decision.NextAction = "direct_answer";
        decision.ToolCalls = null;
        decision.ModelCall = null;
        decision.AskUser = null;
        if (string.IsNullOrWhiteSpace(decision.Understanding))
            decision.Understanding = "relative_date_facts_ready";

        // Records the skipped date_resolve under RelativeCalendar before the decision is returned
        // as a direct answer.
        GateGrowthRecorder.TryRecord(
            "RelativeCalendar",
            "redundant_skip",
            "skip_same_param_date_resolve",
            "date_resolve",
            null,
            null);
        return true;
    }

    private static bool IsCoveredByExistingFact(
        Dictionary<string, object> planned,
        IReadOnlyList<ToolExecutionResult> facts)
    {
        int? offset = null;
        string? unit = null;
        // Uses invariant integer parsing: "3" and "-2" parse, while "3.0" leaves offset null.
        if (planned.TryGetValue("offset", out var o) && o != null
            && int.TryParse(o.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var offsetParsed))
            offset = offsetParsed;
        if (planned.TryGetValue("unit", out var u) && u != null)
            unit = u.ToString();

        foreach (var fact in facts)
        {
            var map = AsStringMap(fact.Data);
            if (map == null)
                continue;
            // Without a planned integer offset no fact can match, so the loop finishes and returns
            // false.
            if (!offset.HasValue)
                continue;
            if (!map.TryGetValue("offset", out var offFact)
                || !int.TryParse(offFact, NumberStyles.Integer, CultureInfo.InvariantCulture, out var offFactParsed)
                || offFactParsed != offset.Value)
                continue;
            // Example: with a planned offset of 3 and unit day, a fact with offset 3 and unit Day
            // matches, a fact with offset 3 and no unit also matches, and a fact with unit week
            // does not.
            if (string.IsNullOrEmpty(unit))
                return true;
            if (!map.TryGetValue("unit", out var unitFact) || string.Equals(unitFact, unit, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static Dictionary<string, string>? AsStringMap(object? data)
    {
        // Object or string dictionaries and JSON objects are all read with case-insensitive keys;
        // any other Data shape yields null and the fact is skipped.
        if (data is Dictionary<string, object> dict)
            return dict.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        if (data is Dictionary<string, string> d)
            return new Dictionary<string, string>(d, StringComparer.OrdinalIgnoreCase);
        if (data is System.Text.Json.JsonElement e && e.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in e.EnumerateObject())
                map[prop.Name] = prop.Value.ToString();
            return map;
        }
        return null;
    }

    private static bool IsCannotResolveContent(ToolExecutionResult r)
        => (r.Content + r.Summary).Contains("cannot_resolve", StringComparison.OrdinalIgnoreCase);

    private static bool NeedsCorrection(RouterDecision decision)
    {
        // A direct answer is always rewritten, since the date has to come from the tool.
        if (string.Equals(decision.NextAction, "direct_answer", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(decision.NextAction, "call_tool", StringComparison.OrdinalIgnoreCase))
        {
            if (decision.ToolCalls == null || decision.ToolCalls.Count == 0)
                return true;

            // An existing date_resolve call is kept even alongside other tools; only its params
            // get filled.
            if (decision.ToolCalls.Any(t => string.Equals(t.Tool, "date_resolve", StringComparison.OrdinalIgnoreCase)))
                return false; // 已有工具，只补参数
            // Memory-like tools or system_datetime count as wrong picks; any other tool returns
            // false and the decision is left as it is.
            return decision.ToolCalls.Any(t =>
                t.Tool != null && (t.Tool.Contains("memory", StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(t.Tool, "system_datetime", StringComparison.OrdinalIgnoreCase)));
        }

        // Any other action, including a null one, is replaced.
        return true;
    }

    private static bool IsDateResolveCall(RouterDecision decision)
    {
        return string.Equals(decision.NextAction, "call_tool", StringComparison.OrdinalIgnoreCase)
               && (decision.ToolCalls?.Any(t => string.Equals(t.Tool, "date_resolve", StringComparison.OrdinalIgnoreCase))
                   ?? false);
    }

    private static bool HasStructuredDateResolve(RouterDecision decision)
    {
        if (!IsDateResolveCall(decision))
            return false;

        foreach (var call in decision.ToolCalls!)
        {
            if (!string.Equals(call.Tool, "date_resolve", StringComparison.OrdinalIgnoreCase))
                continue;
            // This int.TryParse uses the current culture, unlike the invariant parsing in
            // IsCoveredByExistingFact.
            if (call.Params != null
                && call.Params.TryGetValue("offset", out var offsetObj)
                && offsetObj != null
                && int.TryParse(offsetObj.ToString(), out _))
                return true;
        }

        return false;
    }

    private static void FillDateResolveParams(RouterDecision decision, string input)
    {
        var parsed = RelativeDateOffsetParser.BuildToolParams(input);
        // Every date_resolve call gets the parsed values; they overwrite params with the same key,
        // while unrelated params stay.
        foreach (var call in decision.ToolCalls!)
        {
            if (!string.Equals(call.Tool, "date_resolve", StringComparison.OrdinalIgnoreCase))
                continue;
            call.Params ??= new Dictionary<string, object>();
            foreach (var kv in parsed)
                call.Params[kv.Key] = kv.Value;
            if (string.IsNullOrWhiteSpace(call.Reason))
                call.Reason = "relative_date_guard: fill structured params";
        }
    }
}
