/*
 * Turns a string-to-float metrics dictionary into multi-line tooltip text, one "key: value" line
 * per entry. Null, an empty dictionary or any other input gives a fixed placeholder text instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Sydario.App
{
    public class MetricsTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Dictionary<string, float> metrics && metrics.Count > 0)
            {
                var parts = metrics.Select(kv =>
                {
                    var key = kv.Key;
                    var val = kv.Value;
                    // A key containing "ratio" or "accuracy", in any letter case, is shown as a
                    // two-decimal percentage, so 0.9234 becomes about "92.34 %". Interpolation
                    // uses the thread's current culture, not the culture argument.
                    if (key.Contains("ratio", StringComparison.OrdinalIgnoreCase) || key.Contains("accuracy", StringComparison.OrdinalIgnoreCase))
                        return $"{key}: {val:P2}";
                    return $"{key}: {val}";
                });
                return string.Join("\n", parts);
            }
            return "暂无指标";
        }

        /// <summary>
        /// Binding back to the source is ignored, so this converter only works one way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
