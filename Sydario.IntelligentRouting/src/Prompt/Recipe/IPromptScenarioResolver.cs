using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Prompt.Recipe;

/// <summary>Works out the base prompt scenario and the aspects of a turn.</summary>
public interface IPromptScenarioResolver
{
    /// <param name="context">The turn.</param>
    /// <param name="scenarioOverride">A scenario forced by the caller; null keeps the context's or the default.</param>
    (string BaseScenarioId, TurnContextAspects Aspects) Resolve(ThinkingContext context, string? scenarioOverride);
}
