namespace Sydario.IntelligentRouting.Feedback;

/// <summary>The complaint chips offered after a thumbs-down, with how often each was picked.</summary>
public interface IFeedbackChipCatalog
{
    /// <summary>The chips, most picked first, at most <paramref name="max"/>.</summary>
    IReadOnlyList<string> GetChips(int max = 8);

    /// <summary>Counts one pick of each chip.</summary>
    void RecordSelection(IEnumerable<string> chipIds);
}
