namespace Sydario.IntelligentRouting.Prompt.Recipe;

/// <summary>
/// Fixed recipe table: each base scenario has a default profile; citing messages or attaching
/// files makes the turn grounded, a product intro makes it a direct answer.
/// </summary>
public sealed class StaticPromptRecipeRegistry : IPromptRecipeRegistry
{
    public const string RouteL1 = "chat.route_l1";
    public const string Answer = "chat.answer";

    private static readonly Dictionary<string, string> BaseProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        [RouteL1] = PromptRecipeProfiles.Default,
        [Answer] = PromptRecipeProfiles.Default,
    };

    public PromptRecipe Resolve(string baseScenarioId, TurnContextAspects aspects)
    {
        var baseId = string.IsNullOrWhiteSpace(baseScenarioId) ? RouteL1 : baseScenarioId.Trim();
        var profile = BaseProfiles.TryGetValue(baseId, out var p) ? p : PromptRecipeProfiles.Default;

        // Cited material wins over the product intro: the turn acts on what the user pointed at.
        if ((aspects & (TurnContextAspects.Attachments | TurnContextAspects.MessageRefs)) != 0)
            profile = PromptRecipeProfiles.Grounded;
        else if (aspects.HasFlag(TurnContextAspects.ProductCapabilityIntro))
            profile = PromptRecipeProfiles.DirectAnswer;

        return new PromptRecipe
        {
            Id = aspects == TurnContextAspects.None ? baseId : $"{baseId}+{aspects}",
            BaseScenario = baseId,
            Aspects = aspects,
            Profile = profile
        };
    }
}
