/*
 * Shrinks a confidence value exponentially with age, halving it every halfLifeDays days, and
 * clamps the result into [0.1, 1.0]; for example, 0.8 at age 90 days gives 0.4.
 */
namespace Sydario.IntelligentRouting.Evolution;

/// <summary>画像层置信度时间衰减。</summary>
public static class ProfileConfidenceDecay
{
    /// <summary>半衰期默认 90 天。</summary>
    public static double Apply(double current, DateTime updatedAtUtc, DateTime nowUtc, int halfLifeDays = 90)
    {
        if (halfLifeDays <= 0)
        {
            return current;
        }

        // A timestamp in the future counts as age zero, so the factor never exceeds 1.
        var ageDays = Math.Max(0.0, (nowUtc - updatedAtUtc).TotalDays);
        var factor = Math.Pow(0.5, ageDays / halfLifeDays);
        return Math.Clamp(current * factor, 0.1, 1.0);
    }
}
