/*
 * Maps the camelCase JSON fields of a prompt override's metadata: the active and candidate version
 * numbers, where the candidate came from, a compare mode, and optional cooldown and promotion
 * timestamps.
 */
using System.Text.Json.Serialization;

namespace Sydario.IntelligentRouting.Prompt.Pack;

public sealed class PromptOverrideMeta
{
    [JsonPropertyName("activeVersion")]
    public int ActiveVersion { get; set; }

    [JsonPropertyName("candidateVersion")]
    public int CandidateVersion { get; set; }

    [JsonPropertyName("candidateSource")]
    public string? CandidateSource { get; set; }

    [JsonPropertyName("compareMode")]
    public string? CompareMode { get; set; }

    [JsonPropertyName("cooldownUntil")]
    public DateTimeOffset? CooldownUntil { get; set; }

    [JsonPropertyName("promotedAt")]
    public DateTimeOffset? PromotedAt { get; set; }
}
