/*
 * One tool invocation within a behavior trajectory's plan. It records the tool name, the round it
 * ran in, whether it succeeded, its duration in milliseconds and a digest of its parameters, all
 * under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace Sydario.IntelligentRouting.Behavior;

/// <summary>行为轨迹中的单个工具步骤。</summary>
public sealed class ToolPlanStep
{
    [JsonPropertyName("params_digest")]
    public string? ParamsDigest { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("duration_ms")]
    public int DurationMs { get; set; }

    [JsonPropertyName("round")]
    public int Round { get; set; }

    [JsonPropertyName("tool")]
    public string Tool { get; set; } = string.Empty;
}
