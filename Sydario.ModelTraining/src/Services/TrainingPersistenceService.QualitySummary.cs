/*
 * Builds one user's routing quality summary for a recent window. It makes sure the inference log
 * table exists, runs a single aggregate query that joins inference logs to feedback by user and
 * turn, converts the counts to ints and works out an agreement rate. It then formats a one-line
 * display text. On any exception it logs a warning and returns a summary that carries only a
 * failure message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WslContainerd.Logging.Abstractions;
using Sydario.PostgreSQL;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Configuration;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 训练持久化服务 - PostgreSQL存储实现
/// </summary>
public partial class TrainingPersistenceService
{
    /// <summary>
    /// 近窗口路由质量：推理数 / 反馈数 / 与 👍 对齐情况（对齐率仅用反馈已关联的记录）
    /// </summary>
    public async Task<RoutingQualitySummary> GetRoutingQualitySummaryAsync(
        string userId,
        int lookbackDays = 30,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The table must exist before the query reads from it.
            await EnsureRoutingInferenceLogsTableAsync();
            var since = DateTime.UtcNow.AddDays(-lookbackDays);
            // The LEFT JOIN keeps inferences that have no feedback, so COUNT(f.id) counts only
            // matched rows, and a null turn_id never links. Agreement counts only feedback marked
            // correct whose next_action equals the prediction.
            var row = (await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", @"
                SELECT
                    COUNT(i.id)::int AS inference_count,
                    COUNT(f.id)::int AS linked_count,
                    SUM(CASE WHEN f.is_correct
                        AND i.predicted_next_action = COALESCE(f.routing_output->>'next_action', '')
                        THEN 1 ELSE 0 END)::int AS agreement_count,
                    SUM(CASE WHEN f.id IS NOT NULL AND NOT f.is_correct THEN 1 ELSE 0 END)::int AS negative_linked,
                    SUM(CASE WHEN i.inference_source = 'trained_model' THEN 1 ELSE 0 END)::int AS trained_count,
                    SUM(CASE WHEN i.inference_source = 'ollama' THEN 1 ELSE 0 END)::int AS ollama_count
                FROM routing_inference_logs i
                LEFT JOIN routing_feedback f
                    ON i.user_id = f.user_id AND i.turn_id = f.turn_id AND i.turn_id IS NOT NULL
                WHERE i.user_id = @UserId AND i.recorded_at >= @Since;",
                new { UserId = userId, Since = since })).FirstOrDefault();

            // Guards against a result set with no row at all.
            if (row is null)
            {
                return new RoutingQualitySummary { SummaryLine = "暂无推理记录" };
            }

            // SUM over zero matching rows yields NULL, so each count falls back to 0.
            int inf = (int)(row.inference_count ?? 0);
            int linked = (int)(row.linked_count ?? 0);
            int agree = (int)(row.agreement_count ?? 0);
            int neg = (int)(row.negative_linked ?? 0);
            int trainedCnt = (int)(row.trained_count ?? 0);
            int ollamaCnt = (int)(row.ollama_count ?? 0);

            // For example, linked 10, negative 3 and agree 5 give posLinked 7 and a rate of 5/7 ≈
            // 0.714, which shows as about 71%.
            int posLinked = linked - neg;
            float rate = posLinked > 0 ? (float)agree / posLinked : 0f;

            var summary = new RoutingQualitySummary
            {
                InferenceCount = inf,
                LinkedFeedbackCount = linked,
                AgreementWithPositiveFeedback = agree,
                NegativeFeedbackLinked = neg,
                TrainedModelInferenceCount = trainedCnt,
                OllamaInferenceCount = ollamaCnt,
                AgreementRate = rate,
            };
            // P0 renders the rate as a whole percentage.
            summary.SummaryLine = inf == 0
                ? $"近 {lookbackDays} 天无推理记录"
                : $"近 {lookbackDays} 天推理 {inf} 次 · 训练模型 {trainedCnt} · 与👍对齐 {agree}/{Math.Max(posLinked, 0)} ({rate:P0})";
            return summary;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            _logger.LogWarning("获取路由质量摘要失败: 用户={UserId}, 错误={Error}", userId, ex.Message);
            return new RoutingQualitySummary { SummaryLine = "质量摘要加载失败" };
        }
    }
}
