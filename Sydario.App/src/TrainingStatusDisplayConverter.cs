/*
 * Holds two one-way converters that map task-status and training-phase enum values to fixed
 * localized labels for display. Both use the same fallbacks: an unlisted enum value shows its own
 * name, any other input shows its ToString, and null shows a dash.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Sydario.ModelTraining.API;

namespace Sydario.App
{
    public class TrainingStatusDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TrainingTaskStatus status)
            {
                // Unlisted status values, such as ones added to the enum later, fall through to
                // their enum name rather than failing.
                return status switch
                {
                    TrainingTaskStatus.Created => "已创建",
                    TrainingTaskStatus.Queued => "排队中",
                    TrainingTaskStatus.Preparing => "准备中",
                    TrainingTaskStatus.Running => "训练中",
                    TrainingTaskStatus.Validating => "验证中",
                    TrainingTaskStatus.Deploying => "发布中",
                    TrainingTaskStatus.Completed => "已完成",
                    TrainingTaskStatus.Failed => "失败",
                    TrainingTaskStatus.Cancelled => "已取消",
                    _ => status.ToString()
                };
            }
            // Non-status values are shown with ToString as they are, and null becomes a dash
            // instead of an empty cell.
            return value?.ToString() ?? "—";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>
    /// Mirrors TrainingStatusDisplayConverter but covers training phases instead of task statuses.
    /// </summary>
    public class TrainingPhaseDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TrainingPhase phase)
            {
                // Preparing and DataPreparation are separate phases and get distinct labels. Any
                // phase not listed here shows its enum name.
                return phase switch
                {
                    TrainingPhase.Preparing => "准备",
                    TrainingPhase.DataPreparation => "准备语料",
                    TrainingPhase.Initialization => "初始化",
                    TrainingPhase.Training => "训练",
                    TrainingPhase.Validation => "验证",
                    TrainingPhase.Saving => "保存",
                    TrainingPhase.Publishing => "发布",
                    TrainingPhase.Completed => "完成",
                    _ => phase.ToString()
                };
            }
            // Same fallback as the status converter: ToString for other input and a dash for null.
            return value?.ToString() ?? "—";
        }

        /// <summary>
        /// One-way only; edits in the view are never written back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
