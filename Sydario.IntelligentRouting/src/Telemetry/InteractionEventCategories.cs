/*
 * Holds, as string constants, the lowercase category names that group interaction telemetry
 * events.
 */
namespace Sydario.IntelligentRouting.Telemetry;

public static class InteractionEventCategories
{
    public const string Ui = "ui";

    public const string Tool = "tool";

    public const string Growth = "growth";

    public const string Reflex = "reflex";

    public const string Routing = "routing";
}
