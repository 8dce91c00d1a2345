/*
 * Reports whether text asks for Spanish output; null, empty or whitespace input yields false
 * without running the regex.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Impl.Evaluation;

/// <summary>
/// 命中 "用/请用/改用/换成 西班牙文|西班牙语|Spanish" / "in Spanish" 等显式指令时返回 True。
/// </summary>
public static partial class SpanishInstructionDetector
{
    public static bool HasSpanishInstruction(string? text) =>
        !string.IsNullOrWhiteSpace(text) && PatternRegex().IsMatch(text);

    /// <summary>
    /// With the optional prefix, any bare 西班牙语, 西班牙文 or case-insensitive "spanish" matches, e.g.
    /// "Write it in spanish".
    /// </summary>
    [GeneratedRegex(
        @"(?:用|请用|改用|换成)?\s*(?:纯)?\s*(西班牙文|西班牙语|Spanish)|" +
        @"(?:in|using)\s+Spanish|" +
        @"(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\s+)?Spanish",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PatternRegex();
}
