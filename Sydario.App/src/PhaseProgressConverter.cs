/*
 * Lists each training phase's progress on its own line for a tooltip. A missing or empty
 * phase-progress collection gives a fixed placeholder text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Sydario.ModelTraining.API;

namespace Sydario.App
{
    public class PhaseProgressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TrainingProgress progress && progress.PhaseProgress != null && progress.PhaseProgress.Count > 0)
            {
                // P0 treats each value as a fraction and rounds it to a whole percentage, so 0.456
                // shows as about "46 %". Lines follow the collection's enumeration order.
                var parts = progress.PhaseProgress.Select(kv => $"{kv.Key}: {kv.Value:P0}");
                return string.Join("\n", parts);
            }
            return "暂无阶段进度";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
