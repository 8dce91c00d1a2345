/*
 * Builds a one-line summary of a task's progress from its percentage and current phase. Any
 * non-task input gives the same text as a task that has not started.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Sydario.ModelTraining.API;

namespace Sydario.App
{
    public class ProgressDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TrainingTask task)
            {
                // A task with no Progress shows 0. F0 rounds, so 42.6 becomes "43%".
                var pct = task.Progress?.ProgressPercentage ?? 0f;
                // The phase appears as its raw ToString name, not the label from
                // TrainingPhaseDisplayConverter.
                var phase = task.Progress?.CurrentPhase.ToString() ?? "未开始";
                return $"{pct:F0}% ({phase})";
            }
            return "0% (未开始)";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
