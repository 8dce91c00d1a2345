namespace Sydario.IntelligentRouting.Prompt.Pack;

/// <summary>Which copy of an asset to read: the serving text or the proposed candidate.</summary>
public enum PromptSlot
{
    /// <summary>overrides/&lt;key&gt;/active.md, else the pack file, else the built-in text.</summary>
    Active,

    /// <summary>overrides/&lt;key&gt;/candidate.md only (empty when none was proposed).</summary>
    Candidate
}
