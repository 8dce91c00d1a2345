/*
 * Serializable record of one routed turn for behavior tracking. It holds identifiers, the source
 * and tier of the routing decision, rounds and latency, the ordered tool steps, the outcome, and
 * the message IDs that were referenced or injected. System.Text.Json maps each property to a
 * snake_case name. A new instance starts with empty lists, Outcome "answered" and Trigger "chat".
 */
using System.Text.Json.Serialization;

namespace Sydario.IntelligentRouting.Behavior;

/// <summary>
/// 规划快照：承载「接下来要干什么」。
/// <para>
/// 默认 <c>Trigger=chat</c>。
/// </para>
/// </summary>
public sealed class BehaviorTrajectory
{
    [JsonPropertyName("turn_id")]
    public string? TurnId { get; set; }

    [JsonPropertyName("user_id")]
    public string? UserId { get; set; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }

    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("decision_tier")]
    public string? DecisionTier { get; set; }

    /// <summary>reflex / reflex_template / L0 / L1 / L2 / L3 / unknown。</summary>
    [JsonPropertyName("path_tier")]
    public string? PathTier { get; set; }

    [JsonPropertyName("rounds")]
    public int Rounds { get; set; }

    /// <summary>
    /// Stored as a long in milliseconds, unlike ToolPlanStep.DurationMs, which is an int.
    /// </summary>
    [JsonPropertyName("latency_ms")]
    public long LatencyMs { get; set; }

    [JsonPropertyName("superseded_by")]
    public string? SupersededBy { get; set; }

    [JsonPropertyName("intent_id")]
    public string? IntentId { get; set; }

    [JsonPropertyName("final_text_digest")]
    public string? FinalTextDigest { get; set; }

    /// <summary>ToolPlanStep 序列。</summary>
    [JsonPropertyName("plan")]
    public List<ToolPlanStep> Plan { get; set; } = new();

    /// <summary>completed / slowed / interrupted / superseded / uncertified / answered。</summary>
    [JsonPropertyName("outcome")]
    public string Outcome { get; set; } = "answered";

    /// <summary>归一化 NextAction 序列。</summary>
    [JsonPropertyName("next_action_sequence")]
    public List<string> NextActionSequence { get; set; } = new();

    /// <summary>本轮回答引用的历史消息 ID。</summary>
    [JsonPropertyName("referenced_message_ids")]
    public List<string> ReferencedMessageIds { get; set; } = new();

    /// <summary>路由决策确立后注入 ThinkingContext 的消息 ID。</summary>
    [JsonPropertyName("injected_message_ids")]
    public List<string> InjectedMessageIds { get; set; } = new();

    /// <summary>chat | startup。</summary>
    [JsonPropertyName("trigger")]
    public string Trigger { get; set; } = "chat";
}
