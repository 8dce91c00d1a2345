namespace Sydario.IntelligentRouting.Prompt;

/// <summary>No compliance overlay: prompts are composed without a prefix.</summary>
public sealed class NullCompliancePromptOverlay : ICompliancePromptOverlay
{
    public string? GetOverlayPrefix(string? region) => null;
}
