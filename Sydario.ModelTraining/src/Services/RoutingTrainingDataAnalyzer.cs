/*
 * Summarises one pass of the routing training pipeline as a report. It records counts at each
 * stage (raw, cleaned, deduped, samples, blocked inputs), a per-label histogram of the samples,
 * whether ML.NET training is eligible, warnings, and a one-line summary. Callers pass in the
 * arrays produced by the successive pipeline stages.
 */
using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Services;

public static class RoutingTrainingDataAnalyzer
{
    public static RoutingTrainingDataReport Build(
        RoutingFeedbackData[] rawFeedback,
        RoutingFeedbackData[] cleaned,
        RoutingFeedbackData[] deduped,
        TrainingSample[] samples,
        int negativeBlockedInputCount = 0)
    {
        // Rows without routing JSON are counted among the deduped rows, which is the set the
        // samples are drawn from.
        var report = new RoutingTrainingDataReport
        {
            RawFeedbackCount = rawFeedback.Length,
            CorrectFeedbackCount = rawFeedback.Count(f => f.IsCorrect),
            IncorrectFeedbackCount = rawFeedback.Count(f => !f.IsCorrect),
            CleanedFeedbackCount = cleaned.Length,
            DedupedFeedbackCount = deduped.Length,
            TrainingSampleCount = samples.Length,
            NegativeBlockedInputCount = negativeBlockedInputCount,
            SkippedMissingRoutingJsonCount = deduped.Count(f => string.IsNullOrWhiteSpace(f.RoutingOutputJson))
        };

        var distribution = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var sample in samples)
        {
            // Each sample's Label holds routing JSON. A label whose next_action is missing or
            // cannot be parsed goes into the "unknown" bucket, and keys are grouped ignoring case.
            var key = RoutingLabelExtractor.ExtractNextAction(sample.Label);
            if (string.IsNullOrWhiteSpace(key))
            {
                key = "unknown";
            }

            distribution[key] = distribution.GetValueOrDefault(key) + 1;
        }

        report.LabelDistribution = distribution;
        report.DistinctLabelCount = distribution.Count;
        // ML.NET needs both thresholds to be met. The stats fallback applies only when there is at
        // least one sample but the thresholds are not met, so zero samples sets neither flag.
        report.CanUseMlNet = samples.Length >= Engines.MlNetTextClassificationTrainer.MinSamplesForMlNet
            && distribution.Count >= Engines.MlNetTextClassificationTrainer.MinDistinctLabels;
        report.WillUseStatsFallback = samples.Length > 0 && !report.CanUseMlNet;

        // The difference is raw minus deduped, so rows dropped by cleaning are counted in it as
        // well.
        if (report.RawFeedbackCount > report.DedupedFeedbackCount)
        {
            report.Warnings.Add($"按输入去重后减少 {report.RawFeedbackCount - report.DedupedFeedbackCount} 条（同输入保留最新反馈）");
        }

        if (report.NegativeBlockedInputCount > 0)
        {
            report.Warnings.Add($"{report.NegativeBlockedInputCount} 个输入因最新 👎 不进入训练，并写入推理黑名单");
        }

        if (report.WillUseStatsFallback)
        {
            report.Warnings.Add($"样本或标签不足，训练将降级为 stats 模型（需 ≥{4} 样本且 ≥{2} 个标签类）");
        }

        if (report.DistinctLabelCount == 1 && samples.Length > 0)
        {
            report.Warnings.Add("仅 1 个路由标签，模型无法学习多类决策边界");
        }

        if (report.SkippedMissingRoutingJsonCount > 0)
        {
            report.Warnings.Add($"{report.SkippedMissingRoutingJsonCount} 条反馈缺少路由 JSON，无法转为训练样本");
        }

        // Labels are listed by descending count, for example "chat:5, search:2".
        var distLabel = distribution.Count == 0
            ? "无标签"
            : string.Join(", ", distribution.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}:{kv.Value}"));
        var mlLabel = report.CanUseMlNet ? "可用" : "降级";
        report.SummaryLine = $"可训练 {report.TrainingSampleCount} 条 · {report.DistinctLabelCount} 类标签 · ML.NET:{mlLabel} · {distLabel}";

        return report;
    }
}
