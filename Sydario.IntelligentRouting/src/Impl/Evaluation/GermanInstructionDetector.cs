/*
 * Reports whether text asks for German output; null, empty or whitespace input yields false before
 * the generated regex runs.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Impl.Evaluation;

/// <summary>
/// 命中 "用/请用/改用/换成 德文|德语|German" / "in German" / "auf Deutsch" 等显式指令时返回
/// True。
/// </summary>
public static partial class GermanInstructionDetector
{
    public static bool HasGermanInstruction(string? text) =>
        !string.IsNullOrWhiteSpace(text) && PatternRegex().IsMatch(text);

    /// <summary>
    /// The prefix words are optional, so a bare 德语 or "german" anywhere matches; only "auf Deutsch"
    /// adds a phrase without that word.
    /// </summary>
    [GeneratedRegex(
        @"(?:用|请用|改用|换成)?\s*(?:纯)?\s*(德文|德语|German)|" +
        @"(?:in|using)\s+German|" +
        @"(?:auf\s+Deutsch)|" +
        @"(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\s+)?German",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PatternRegex();
}
