/*
 * Replaces {name} markers in reflex templates with slot values and reports whether whitelisted
 * markers remain after filling.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Reflex;

/// <summary>
/// 将槽位值填入模板中的 <c>{槽名}</c> 占位符。
/// </summary>
public static class ReflexTemplateFiller
{
    /// <summary>
    /// Only lowercase letters and underscores form a name, so markers such as {Clock} or {slot1}
    /// are never matched or replaced.
    /// </summary>
    private static readonly Regex SlotMarkerRegex = new(
        "\\{([a-z_]+)\\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Fill(string template, IReadOnlyDictionary<string, string> slotValues)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        return SlotMarkerRegex.Replace(template, match =>
        {
            var slot = match.Groups[1].Value;
            // Missing or empty values leave the marker text unchanged, so unfilled slots can still
            // be detected afterwards.
            return slotValues.TryGetValue(slot, out var value) && !string.IsNullOrEmpty(value)
                ? value
                : match.Value;
        });
    }

    /// <summary>是否仍存在未替换的白名单槽位。</summary>
    public static bool HasUnresolvedSlots(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Markers outside the whitelist are ignored, so other brace-wrapped lowercase words in the
        // text do not count as unresolved.
        foreach (Match match in SlotMarkerRegex.Matches(text))
        {
            var name = match.Groups[1].Value;
            if (ReflexSlots.Whitelisted.Contains(name))
            {
                return true;
            }
        }

        return false;
    }

    public static bool ContainsWhitelistedSlotMarkers(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Returns true at the first whitelisted marker; names outside the whitelist are skipped.
        foreach (Match match in SlotMarkerRegex.Matches(text))
        {
            if (ReflexSlots.Whitelisted.Contains(match.Groups[1].Value))
            {
                return true;
            }
        }

        return false;
    }
}
