namespace Sydario.IntelligentRouting.Shell;

/// <summary>Risk class of a shell command.</summary>
public enum ShellRiskLevel
{
    /// <summary>Read-only and harmless (echo, dir, ls ...); runs without asking.</summary>
    Safe = 0,
    /// <summary>May change files or settings; needs the user's consent.</summary>
    Medium = 1,
    /// <summary>May destroy data or the system (deleting a tree, formatting a disk); needs consent.</summary>
    High = 2
}

/// <summary>The user's answer when a command outlives its timeout.</summary>
public enum ShellTimeoutChoice
{
    /// <summary>Wait another timeout period.</summary>
    Continue,
    /// <summary>Stop the command.</summary>
    Cancel
}
