namespace Sydario.IntelligentRouting.Prompt;

/// <summary>Compliance text put in front of every composed prompt (for a region or policy).</summary>
public interface ICompliancePromptOverlay
{
    /// <summary>The overlay for the region (null = default region); null or empty when none applies.</summary>
    string? GetOverlayPrefix(string? region);
}
