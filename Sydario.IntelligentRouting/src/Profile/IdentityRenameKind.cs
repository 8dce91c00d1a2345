namespace Sydario.IntelligentRouting.Profile;

/// <summary>What an identity rename changes.</summary>
public enum IdentityRenameKind
{
    /// <summary>The assistant's own name.</summary>
    AgentName = 0,
    /// <summary>Same as <see cref="AgentName"/> (name used by the router's executor).</summary>
    Assistant = AgentName,
    /// <summary>Same as <see cref="AgentName"/> (name used by the chat pane).</summary>
    RenameAgent = AgentName,
    /// <summary>How the assistant addresses the user.</summary>
    UserAddress = 1
}
