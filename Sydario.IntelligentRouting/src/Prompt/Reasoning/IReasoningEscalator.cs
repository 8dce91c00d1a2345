using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Prompt.Reasoning;

/// <summary>
/// Decides whether a turn moves up to the deep reasoning tier, and adjusts the decision and
/// context when it does.
/// </summary>
public interface IReasoningEscalator
{
    /// <summary>True when the turn was escalated to deep reasoning.</summary>
    bool TryEscalate(RouterDecision? decision, string? userText, ThinkingContext context);
}
