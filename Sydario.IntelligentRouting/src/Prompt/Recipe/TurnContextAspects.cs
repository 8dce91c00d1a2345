namespace Sydario.IntelligentRouting.Prompt.Recipe;

/// <summary>Composable aspects of a turn that add decision rules / sections to the base scenario prompt.</summary>
[Flags]
public enum TurnContextAspects
{
    None = 0,

    /// <summary>The user attached files to this turn.</summary>
    Attachments = 1,

    /// <summary>The user cited earlier message bubbles.</summary>
    MessageRefs = 2,

    /// <summary>User supplements arrived through the mailbox during the turn.</summary>
    BargeInInject = 4,

    /// <summary>The user asks who the assistant is / what it can do / how to set it up.</summary>
    ProductCapabilityIntro = 8
}

public static class TurnContextAspectsExtensions
{
    /// <summary>HasFlag for an aspect set that may not be computed yet (null has no flags).</summary>
    public static bool HasFlag(this TurnContextAspects? aspects, TurnContextAspects flag) =>
        aspects.HasValue && aspects.Value.HasFlag(flag);
}
