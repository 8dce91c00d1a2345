/*
 * Maps a routing source label and a decision tier string to one of the fixed path tier constants,
 * using case-insensitive substring matching.
 */
namespace Sydario.IntelligentRouting.Behavior;

/// <summary>
/// 路由路径层级：反射 / L0–L3 / 反射模板。
/// 与 Policy.DecisionTier 对齐；反射不产生 DecisionTier，故 PathTier 由 Source 推断。
/// </summary>
public static class PathTiers
{
    public const string ReflexTemplate = "reflex_template";
    public const string Reflex = "reflex";
    public const string L0 = "L0";
    public const string L1 = "L1";
    public const string L2 = "L2";
    public const string L3 = "L3";
    public const string Unknown = "unknown";

    /// <summary>
    /// Source is checked first, so a source containing reflex text returns a reflex tier whatever
    /// decisionTier says. Example: source "x_REFLEX_TEMPLATE" gives reflex_template; a null source
    /// with decisionTier "l2_full" gives L2.
    /// </summary>
    public static string FromSourceAndTier(string? source, string? decisionTier)
    {
        if (!string.IsNullOrWhiteSpace(source))
        {
            // This check comes before Reflex because "reflex_template" itself contains "reflex"
            // and would otherwise always map to Reflex.
            if (source.Contains(ReflexTemplate, StringComparison.OrdinalIgnoreCase))
            {
                return ReflexTemplate;
            }

            if (source.Contains(PathTiers.Reflex, StringComparison.OrdinalIgnoreCase))
            {
                return PathTiers.Reflex;
            }
        }

        // A blank decision tier, or one that matches none of the labels below, yields Unknown.
        if (string.IsNullOrWhiteSpace(decisionTier))
        {
            return Unknown;
        }

        if (decisionTier.Contains(L0, StringComparison.OrdinalIgnoreCase))
        {
            return L0;
        }

        if (decisionTier.Contains(L3, StringComparison.OrdinalIgnoreCase))
        {
            return L3;
        }

        if (decisionTier.Contains(L2, StringComparison.OrdinalIgnoreCase))
        {
            return L2;
        }

        if (decisionTier.Contains(L1, StringComparison.OrdinalIgnoreCase))
        {
            return L1;
        }

        return Unknown;
    }
}
