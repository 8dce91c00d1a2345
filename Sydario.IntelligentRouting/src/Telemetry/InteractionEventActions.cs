/*
 * Holds, as string constants, the action names for interaction telemetry events, each written as a
 * lowercase area, a dot and an underscore-separated verb.
 */
namespace Sydario.IntelligentRouting.Telemetry;

public static class InteractionEventActions
{
    public const string ChatSend = "chat.send";

    public const string FeedbackUp = "feedback.up";

    public const string FeedbackDown = "feedback.down";

    public const string ShellOpenExecute = "shell.open_execute";

    public const string ShellOpenHistory = "shell.open_history";

    public const string ToolCompleted = "tool.completed";

    /// <summary>
    /// Being const, these strings are copied into calling code when it is compiled, so changing one
    /// needs those callers rebuilt.
    /// </summary>
    public const string ReflexHit = "reflex.hit";

    public const string ReflexBlocked = "reflex.blocked";

    public const string ReflexTemplateFill = "reflex.template_fill";

    public const string IntentVectorHit = "intent.vector_hit";

    public const string IntentVectorMiss = "intent.vector_miss";

    public const string GrowthSnapshot = "growth.snapshot";
}
