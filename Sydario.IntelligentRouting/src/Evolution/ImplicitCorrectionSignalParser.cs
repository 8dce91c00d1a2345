namespace Sydario.IntelligentRouting.Evolution;

/// <summary>
/// Spots a user correcting the assistant in plain words, without a thumbs-down: the result is the
/// gap the correction points at (capability_self_knowledge: the assistant wrongly said it cannot;
/// reflex_gap: the answer missed the question).
/// </summary>
public static class ImplicitCorrectionSignalParser
{
    public const string CapabilitySelfKnowledge = "capability_self_knowledge";
    public const string ReflexGap = "reflex_gap";

    private static readonly Regex CapabilityCorrection = new(
        @"你(?:明明|其实|不是)(?:可以|能|会|有)|你(?:可以|能)的[，,。!！]?$|你有这个(?:功能|能力)|\byou\s+(?:can|could)\s+(?:do|actually)\b|\byou\s+do\s+have\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex AnswerCorrection = new(
        @"^(?:不对|错了|你错了|说错了|不是这个|不是这样|答非所问|我不是问|我问的是|我说的是|我的意思是)|答非所问|理解错了|\b(?:that'?s|you'?re)\s+wrong\b|\bnot\s+what\s+i\s+(?:asked|meant)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>True when the text is a correction; <paramref name="gapId"/> names the gap.</summary>
    public static bool TryParse(string? text, out string? gapId)
    {
        gapId = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var t = text.Trim();
        if (CapabilityCorrection.IsMatch(t))
            gapId = CapabilitySelfKnowledge;
        else if (AnswerCorrection.IsMatch(t))
            gapId = ReflexGap;

        return gapId != null;
    }
}
