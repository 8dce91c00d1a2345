/*
 * Data shapes for routing strategy: a pack with persona tone, preference JSON and prioritized
 * rules; each rule's match kind, pattern, next action, tool and answer templates; and a diff type
 * with nullable tone, preferences and rules.
 */
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Policy;

/// <summary>单条可替换路由策略包</summary>
public class RoutingStrategyPack
{
    public string Id { get; set; } = "factory-default";

    public int Version { get; set; } = 1;

    public string PersonaTone { get; set; } = "helpful_concise";

    public string PreferenceJson { get; set; } = "{}";

    public List<PolicyRule> Rules { get; set; } = new();
}

/// <summary>策略规则</summary>
public class PolicyRule
{
    public string Id { get; set; } = string.Empty;

    public string IntentId { get; set; } = string.Empty;

    /// <summary>
    /// Only "keywords" (in any case) is special-cased by the policy engine; every other value, this
    /// default included, is matched as a regex.
    /// </summary>
    public string MatchKind { get; set; } = "regex";

    public string Pattern { get; set; } = string.Empty;

    public string NextAction { get; set; } = "direct_answer";

    public string? ToolName { get; set; }

    public string? DirectAnswerTemplateZh { get; set; }

    public string? DirectAnswerTemplateEn { get; set; }

    /// <summary>
    /// Higher values are checked first.
    /// </summary>
    public int Priority { get; set; }
}

/// <summary>策略 diff</summary>
public class RoutingStrategyDiff
{
    public string? PersonaTone { get; set; }

    public string? PreferenceJson { get; set; }

    public List<PolicyRule>? Rules { get; set; }
}
