/*
 * Immutable bundle of everything one prompt composition needs: mode, persona, optional text
 * sections, locale (default "zh") and total token budget (default 6000).
 */
namespace Sydario.IntelligentRouting.Prompt;

public sealed class PromptComposeRequest
{
    public PromptComposeMode Mode { get; init; }
    /// <summary>
    /// Starts as null behind a null-forgiving marker, so callers must set it.
    /// </summary>
    public PersonaContext Persona { get; init; } = null!;

    /// <summary>新会话/长停留时由 <see cref="IContinuityHeaderBuilder"/> 预先生成的首行摘要。</summary>
    public string? ContinuityHeader { get; init; }

    public string? ComplianceOverlay { get; init; }

    public string? ProtocolOrRole { get; init; }
    public string? DecisionRules { get; init; }
    public string? FactLock { get; init; }
    public string? Evidence { get; init; }
    public string? ToolsSection { get; init; }
    public string? PolicyHints { get; init; }
    public string? History { get; init; }
    public string? Task { get; init; }

    public string Locale { get; init; } = "zh";
    public int TotalTokenBudget { get; init; } = 6000;
}
