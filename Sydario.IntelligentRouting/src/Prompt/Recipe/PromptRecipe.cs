namespace Sydario.IntelligentRouting.Prompt.Recipe;

/// <summary>A base scenario plus its aspects, resolved to the external prompt profile.</summary>
public sealed class PromptRecipe
{
    /// <summary>"&lt;base&gt;+&lt;aspects&gt;", e.g. "chat.route_l1+MessageRefs".</summary>
    public string Id { get; init; } = string.Empty;

    public string BaseScenario { get; init; } = string.Empty;

    public TurnContextAspects Aspects { get; init; }

    /// <summary>default / direct_answer / grounded.</summary>
    public string Profile { get; init; } = PromptRecipeProfiles.Default;
}

/// <summary>Profile names a recipe can resolve to.</summary>
public static class PromptRecipeProfiles
{
    public const string Default = "default";

    /// <summary>Answer from fixed product text; no retrieval needed.</summary>
    public const string DirectAnswer = "direct_answer";

    /// <summary>Answer must stay on cited messages / attached files.</summary>
    public const string Grounded = "grounded";
}
