namespace Sydario.IntelligentRouting.Shell;

/// <summary>A command to run through the Windows shell (cmd.exe /c).</summary>
public sealed class ShellCommandRequest
{
    public string Command { get; set; } = string.Empty;
    /// <summary>Working directory; blank means the user's home folder.</summary>
    public string? WorkingDirectory { get; set; }
    /// <summary>After this the consent service is asked whether to keep waiting.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(120);
    public string UserId { get; set; } = string.Empty;
    /// <summary>ai_chat or quick_tool.</summary>
    public string? TriggerSource { get; set; }
    /// <summary>The caller has already asked the user, so the executor does not ask again.</summary>
    public bool SkipConsent { get; set; }
}

/// <summary>Progress of a running command.</summary>
public sealed class ShellCommandProgress
{
    /// <summary>started, waiting, finished.</summary>
    public string Phase { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
