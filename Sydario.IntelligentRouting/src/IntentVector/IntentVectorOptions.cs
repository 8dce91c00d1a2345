/*
 * Holds the matcher's switch and thresholds, with defaults that From overrides from the
 * IntentVector configuration section.
 */
using Microsoft.Extensions.Configuration;

namespace Sydario.IntelligentRouting.IntentVector;

public sealed class IntentVectorOptions
{
    public const string ModelId = "nomic-embed-text";
    public const int ExpectedDimension = 768;
    public const string CollectionName = "sydario_intent_skills_v1";

    public bool Enabled { get; set; } = true;
    public float MinScore { get; set; } = 0.72f;
    /// <summary>
    /// The minimum lead of the best kind over the nearest other kind, as computed in
    /// IntentVectorMatcher.
    /// </summary>
    public float MinMargin { get; set; } = 0.04f;
    public int TopK { get; set; } = 5;

    public static IntentVectorOptions From(IConfiguration? configuration)
    {
        var o = new IntentVectorOptions();
        var section = configuration?.GetSection("IntentVector");
        if (section is null) return o;
        if (bool.TryParse(section["Enabled"], out var en)) o.Enabled = en;
        // Missing or unparsable values keep their defaults, and floats parse with the invariant
        // culture, so "0.72" reads the same under any locale; TopK must be positive.
        if (float.TryParse(section["MinScore"], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var ms)) o.MinScore = ms;
        if (float.TryParse(section["MinMargin"], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var mm)) o.MinMargin = mm;
        if (int.TryParse(section["TopK"], out var tk) && tk > 0) o.TopK = tk;
        return o;
    }
}
