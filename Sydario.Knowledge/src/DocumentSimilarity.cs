using System.Text.RegularExpressions;

namespace Sydario.Knowledge;

/// <summary>
/// Keyword overlap of two texts: Jaccard index of their term sets (Latin/digit words of 2+ chars,
/// lower-cased, and CJK character pairs), 0..1.
/// </summary>
public static class DocumentSimilarity
{
    public static double Compute(string? a, string? b)
    {
        var x = Terms(a).ToHashSet(StringComparer.Ordinal);
        var y = Terms(b).ToHashSet(StringComparer.Ordinal);
        if (x.Count == 0 || y.Count == 0) return 0;
        var common = x.Count(y.Contains);
        return (double)common / (x.Count + y.Count - common);
    }

    /// <summary>The terms of a text in order (repeats kept): words lower-cased, CJK runs as character pairs (a lone character as itself).</summary>
    internal static IEnumerable<string> Terms(string? text)
    {
        foreach (Match m in Regex.Matches(text ?? "", @"[\u3400-\u9fff]+|[^\W_\u3400-\u9fff]+"))
        {
            var run = m.Value.ToLowerInvariant();
            if (!IsCjk(run[0]))
            {
                if (run.Length >= 2) yield return run;
            }
            else if (run.Length == 1) yield return run;
            else
                for (var k = 0; k + 1 < run.Length; k++) yield return run.Substring(k, 2);
        }
    }

    private static bool IsCjk(char c) => c is >= '\u3400' and <= '\u9fff';
}
