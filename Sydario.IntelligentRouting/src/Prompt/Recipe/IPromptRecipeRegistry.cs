namespace Sydario.IntelligentRouting.Prompt.Recipe;

/// <summary>Maps a base scenario and its aspects to a prompt recipe.</summary>
public interface IPromptRecipeRegistry
{
    PromptRecipe Resolve(string baseScenarioId, TurnContextAspects aspects);
}
