namespace Sydario.IntelligentRouting.Profile;

/// <summary>A rename waiting for the user's confirmation in the UI.</summary>
public sealed class IdentityRenameProposal
{
    public IdentityRenameKind Kind { get; set; }
    public string OldValue { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
    /// <summary>The question shown on the confirmation card.</summary>
    public string ConfirmQuestion { get; set; } = string.Empty;
}

/// <summary>Outcome of <see cref="IAgentIdentityService.ProposeRenameAsync"/>.</summary>
public sealed class IdentityRenameResult
{
    /// <summary>Null when nothing needs confirming (the name is already in use).</summary>
    public IdentityRenameProposal? PendingRename { get; set; }
    /// <summary>Reply text for the user.</summary>
    public string ReplyText { get; set; } = string.Empty;
}
