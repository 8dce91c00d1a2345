namespace Sydario.IntelligentRouting.Profile;

/// <summary>Layer keys of the agent profile.</summary>
public static class AgentProfileKeys
{
    public const string AgentName = "identity.agent_name";
    public const string UserAddress = "identity.user_address";
    public const string StyleReply = "style.reply";
    public const string EmotionBond = "emotion.bond";
    public const string HabitTool = "habit.tool";

    /// <summary>Layers that may be injected into the persona of a prompt.</summary>
    public static readonly IReadOnlySet<string> InjectAllowlist = new HashSet<string>(StringComparer.Ordinal)
    {
        AgentName, UserAddress, StyleReply, EmotionBond, HabitTool
    };
}
