/*
 * Picks the base prompt scenario for a turn and ORs together the aspect flags the turn shows, so a
 * recipe registry can map both to a profile. The base id comes from the caller's override, then
 * the context's own base scenario, then the route-level default. Aspects come from the
 * attached-files context entry, referenced message ids, pending mailbox supplements, and
 * product-capability questions or open capability-intro goals.
 */
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Goals;
using Sydario.IntelligentRouting.Prompt.Product;

namespace Sydario.IntelligentRouting.Prompt.Recipe;

/// <summary>Reads the aspects from the turn: attachments, cited messages, mailbox supplements, product questions.</summary>
public sealed class PromptScenarioResolver : IPromptScenarioResolver
{
    public (string BaseScenarioId, TurnContextAspects Aspects) Resolve(ThinkingContext context, string? scenarioOverride)
    {
        // Only the override is trimmed; for example, a null override and a blank context base give
        // RouteL1.
        var baseId = !string.IsNullOrWhiteSpace(scenarioOverride)
            ? scenarioOverride.Trim()
            : !string.IsNullOrWhiteSpace(context?.PromptBaseScenario)
                ? context!.PromptBaseScenario!
                : StaticPromptRecipeRegistry.RouteL1;

        // With no context there is nothing to inspect, so the id comes back with no aspects.
        if (context == null)
            return (baseId, TurnContextAspects.None);

        var aspects = TurnContextAspects.None;
        var input = context.UserInput;

        if (input?.Context != null &&
            input.Context.TryGetValue("attached_files_json", out var attached) &&
            !string.IsNullOrWhiteSpace(attached?.ToString()))
            aspects |= TurnContextAspects.Attachments;

        // One non-empty id list is enough, whether on the context or in the user input's context
        // dictionary.
        if (context.ReferencedMessageIds is { Count: > 0 } ||
            Sydario.IntelligentRouting.Core.Models.ChatTurnContextKeys
                .GetStringList(input?.Context, Sydario.IntelligentRouting.Core.Models.ChatTurnContextKeys.ReferencedMessageIds).Count > 0)
            aspects |= TurnContextAspects.MessageRefs;

        if (context.PendingUserSupplements is { Count: > 0 })
            aspects |= TurnContextAspects.BargeInInject;

        var text = input?.Content;
        // Text may be null here; any detector hit or an unfinished capability-intro goal sets the
        // flag.
        if (ProductCapabilityIntentDetector.IsCapabilityOverview(text) ||
            ProductCapabilityIntentDetector.IsWhoAreYouProduct(text) ||
            ProductCapabilityIntentDetector.IsHowToConfigure(text) ||
            context.TurnGoals?.Any(g => !g.Completed && g.Kind == TurnGoalKind.CapabilityIntro) == true)
            aspects |= TurnContextAspects.ProductCapabilityIntro;

        return (baseId, aspects);
    }
}
