namespace Sydario.IntelligentRouting.Profile;

/// <summary>Rules for a name the assistant or the user may be given.</summary>
public static class IdentityNameValidation
{
    public const int MaxLength = 31;

    /// <summary>1–31 characters after trimming, no question mark, no control characters.</summary>
    public static bool IsValidRenameCandidate(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var n = name.Trim();
        if (n.Length > MaxLength)
            return false;
        return !n.Any(c => c == '?' || c == '？' || char.IsControl(c));
    }
}
