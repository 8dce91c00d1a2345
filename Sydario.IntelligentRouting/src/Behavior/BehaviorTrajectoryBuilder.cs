/*
 * Builds BehaviorTrajectory snapshots of a finished turn, either from a full ThinkingContext (tool
 * results, thinking-history decisions, decision tier) or from a reflex turn's list of tool names,
 * and merges a trajectory into a routing-decision JSON string. Both builders derive PathTier
 * through PathTiers.FromSourceAndTier and store only a short hash of the final reply text, never
 * the text itself. EmbedIntoRoutingJson takes an already built trajectory and returns a new JSON
 * string, falling back to a wrapper object when the input cannot be read as a JSON object. The
 * slow-tool set is only read, so no mutable state is shared between calls.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Behavior;

/// <summary>行为轨迹快照构建，以及慢工具点名单（与 <c>UserVisibleProgressGate</c> 一致）。</summary>
public static class BehaviorTrajectoryBuilder
{
    /// <summary>
    /// Kept in step with UserVisibleProgressGate.SlowTools; both currently name the same two tools.
    /// </summary>
    private static readonly HashSet<string> SlowTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "ollama_inference",
        "shell_command",
    };

    /// <summary>
    /// Null, empty or whitespace names return false before the lookup; matching ignores case, so
    /// "Shell_Command" counts as slow.
    /// </summary>
    public static bool IsSlowTool(string? toolName)
        => !string.IsNullOrWhiteSpace(toolName) && SlowTools.Contains(toolName);

    /// <summary>从 ThinkingContext 提取 Behavior 轨迹快照。</summary>
    public static BehaviorTrajectory FromThinkingContext(
        ThinkingContext context,
        string? source,
        long latencyMs,
        string outcome = "answered",
        IReadOnlyList<string>? referencedMessageIds = null,
        IReadOnlyList<string>? injectedMessageIds = null,
        string? intentId = null,
        string? supersededBy = null,
        string trigger = "chat",
        string? finalText = null)
    {
        // Every step is stamped with the context's current round, not the round it ran in.
        var steps = new List<ToolPlanStep>();
        // A null ToolResults list yields an empty plan instead of throwing.
        foreach (var tool in context.ToolResults ?? Enumerable.Empty<ToolExecutionResult>())
        {
            // ParamsDigest and DurationMs both read the same Metadata dictionary, so a duration_ms
            // entry also shows up inside the params digest.
            steps.Add(new ToolPlanStep
            {
                Tool = tool.ToolName ?? string.Empty,
                ParamsDigest = DigestParams(tool.Metadata),
                Success = tool.Success,
                DurationMs = ReadDurationMs(tool),
                Round = context.Round,
            });
        }

        // Blank decisions are dropped, so the sequence can be shorter than the round history.
        var nextActions = (context.ThinkingHistory ?? new List<ThinkingRound>())
            .Select(r => r.Decision)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a!)
            .ToList();

        // A missing DecisionTier gives null here, and the same string feeds PathTiers, so
        // DecisionTier and PathTier are derived from one value.
        var decisionTier = context.DecisionTier?.ToString();
        // Rounds is clamped so a context still at Round 0 reports 1; null id lists become empty
        // lists, which EmbedIntoRoutingJson relies on when it reads their Count.
        var trajectory = new BehaviorTrajectory
        {
            TurnId = context.UserInput?.TurnId,
            UserId = context.UserInput?.UserId,
            SessionId = context.UserInput?.SessionId,
            Source = source,
            DecisionTier = decisionTier,
            PathTier = PathTiers.FromSourceAndTier(source, decisionTier),
            Plan = steps,
            Rounds = Math.Max(1, context.Round),
            Outcome = outcome,
            LatencyMs = latencyMs,
            NextActionSequence = nextActions,
            ReferencedMessageIds = referencedMessageIds?.ToList() ?? new List<string>(),
            InjectedMessageIds = injectedMessageIds?.ToList() ?? new List<string>(),
            IntentId = intentId,
            SupersededBy = supersededBy,
            Trigger = trigger,
            FinalTextDigest = DigestText(finalText),
        };

        return trajectory;
    }

    /// <summary>
    /// Used for turns answered without the thinking loop, so the outcome is fixed at "answered" and
    /// no message ids, intent or supersession are recorded.
    /// </summary>
    public static BehaviorTrajectory FromReflex(
        string? turnId,
        string? userId,
        string? sessionId,
        string? source,
        IReadOnlyList<string> toolsUsed,
        long latencyMs,
        string? finalText = null,
        string trigger = "chat")
    {
        // Reflex turns have no durations or results, so every tool is marked successful in round
        // 1.
        var steps = (toolsUsed ?? Array.Empty<string>())
            .Select(t => new ToolPlanStep
            {
                Tool = t,
                Success = true,
                Round = 1,
            })
            .ToList();

        // A source such as "greeting_template" gives "reflex_template", a null source gives
        // "reflex"; with two tools used the action sequence is call_tool then direct_answer, with
        // none it is just direct_answer.
        return new BehaviorTrajectory
        {
            TurnId = turnId,
            UserId = userId,
            SessionId = sessionId,
            Source = source,
            DecisionTier = source != null && source.Contains("template", StringComparison.OrdinalIgnoreCase)
                ? "reflex_template"
                : "reflex",
            PathTier = PathTiers.FromSourceAndTier(source, null),
            Plan = steps,
            Rounds = 1,
            Outcome = "answered",
            LatencyMs = latencyMs,
            NextActionSequence = steps.Count > 0 ? new List<string> { "call_tool", "direct_answer" } : new List<string> { "direct_answer" },
            Trigger = trigger,
            FinalTextDigest = DigestText(finalText),
        };
    }

    /// <summary>写入 payload.routing_decision_json。</summary>
    public static string EmbedIntoRoutingJson(string? routingDecisionJson, BehaviorTrajectory trajectory)
    {
        // Only a JSON object deserializes into the dictionary; an array, a bare number or
        // malformed text throws and lands in the catch, while the literal null falls back to an
        // empty dictionary.
        try
        {
            // Existing keys are kept and the trajectory fields overwrite same-named ones; optional
            // ids are added only when non-empty.
            var dict = string.IsNullOrWhiteSpace(routingDecisionJson)
                ? new Dictionary<string, object?>()
                : JsonSerializer.Deserialize<Dictionary<string, object?>>(routingDecisionJson)
                  ?? new Dictionary<string, object?>();

            // These keys are always written, even when the value is null, so a null Source
            // produces "source":null rather than leaving an older value in place.
            dict["tool_plan"] = trajectory.Plan;
            dict["behavior_trajectory"] = trajectory;
            dict["path_tier"] = trajectory.PathTier;
            dict["decision_tier"] = trajectory.DecisionTier;
            dict["rounds"] = trajectory.Rounds;
            dict["latency_ms"] = trajectory.LatencyMs;
            dict["outcome"] = trajectory.Outcome;
            dict["source"] = trajectory.Source;
            if (trajectory.ReferencedMessageIds.Count > 0)
            {
                dict["referenced_message_ids"] = trajectory.ReferencedMessageIds;
            }

            if (trajectory.InjectedMessageIds.Count > 0)
            {
                dict["injected_message_ids"] = trajectory.InjectedMessageIds;
            }

            // A whitespace-only IntentId is skipped; SupersededBy has no top-level key and appears
            // only inside behavior_trajectory.
            if (!string.IsNullOrWhiteSpace(trajectory.IntentId))
            {
                dict["intent_id"] = trajectory.IntentId;
            }

            return JsonSerializer.Serialize(dict);
        }
        catch
        {
            // The unreadable input is kept verbatim as the "original" string field, so it is not
            // lost when it cannot be merged.
            return JsonSerializer.Serialize(new
            {
                tool_plan = trajectory.Plan,
                behavior_trajectory = trajectory,
                original = routingDecisionJson,
            });
        }
    }

    /// <summary>
    /// A missing dictionary, a missing key and a null value all give 0, which cannot be told apart
    /// from a real zero duration.
    /// </summary>
    private static int ReadDurationMs(ToolExecutionResult tool)
    {
        if (tool.Metadata == null)
        {
            return 0;
        }

        if (tool.Metadata.TryGetValue("duration_ms", out var raw) && raw != null)
        {
            // Long values over int range wrap on the cast; unparsable values become 0.
            return raw switch
            {
                int i => i,
                long l => (int)l,
                _ when int.TryParse(raw.ToString(), out var parsed) => parsed,
                _ => 0,
            };
        }

        return 0;
    }

    private static string? DigestParams(Dictionary<string, object>? metadata)
    {
        // Null or empty metadata gives no digest rather than the text "{}".
        if (metadata == null || metadata.Count == 0)
        {
            return null;
        }

        try
        {
            var json = JsonSerializer.Serialize(metadata);
            // Digests over 120 characters become the first 117 plus "...", so the result is at
            // most 120.
            return json.Length <= 120 ? json : json[..117] + "...";
        }
        catch
        {
            return null;
        }
    }

    private static string? DigestText(string? text)
    {
        // Null or whitespace-only text gives null, and trimming first makes "hi" and " hi\n" hash
        // the same.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text.Trim()));
        // 8 hash bytes as 16 lowercase hex characters.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }
}
