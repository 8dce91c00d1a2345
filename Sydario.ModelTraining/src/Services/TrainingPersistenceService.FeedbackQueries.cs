/*
 * Reads one user's routing feedback from the "sydario" PostgreSQL database, either as summary
 * counts or as raw rows for training. Both methods send a parameterized query through
 * _postgreSQLService, and on any exception they log it with the user ID and return an empty result
 * instead of throwing.
 */
using Sydario.PostgreSQL;
using Microsoft.Extensions.Options;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 训练持久化服务实现
/// </summary>
public partial class TrainingPersistenceService
{
    /// <summary>
    /// 获取路由反馈统计
    /// </summary>
    public async Task<RoutingFeedbackStats> GetRoutingFeedbackStatsAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The FILTER clauses count correct and incorrect rows in one pass, so rows with a NULL
            // is_correct add to total_count only.
            var result = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", @"
                SELECT
                    COUNT(*) AS total_count,
                    COUNT(*) FILTER (WHERE is_correct = true) AS correct_count,
                    COUNT(*) FILTER (WHERE is_correct = false) AS incorrect_count,
                    MAX(feedback_timestamp) AS last_feedback_at
                FROM routing_feedback
                WHERE user_id = @UserId;", new { UserId = userId });

            var row = result.FirstOrDefault();
            // An aggregate query without GROUP BY still yields one row when the user has no
            // feedback, with zero counts and a null last_feedback_at.
            if (row is null)
            {
                return new RoutingFeedbackStats();
            }

            return new RoutingFeedbackStats
            {
                TotalCount = (int)(row.total_count ?? 0),
                CorrectCount = (int)(row.correct_count ?? 0),
                IncorrectCount = (int)(row.incorrect_count ?? 0),
                LastFeedbackAt = row.last_feedback_at
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取路由反馈统计失败: 用户ID={UserId}", userId);
            // A failure returns the same default stats as no feedback, so callers cannot tell the
            // two apart.
            return new RoutingFeedbackStats();
        }
    }

    /// <summary>
    /// 获取路由反馈数据用于训练
    /// </summary>
    public async Task<RoutingFeedbackData[]> GetRoutingFeedbackForTrainingAsync(string userId, bool onlyCorrect = false, int limit = 10000, CancellationToken cancellationToken = default)
    {
        try
        {
            var sql = @"
                SELECT id, user_id, user_input, system_response, routing_output,
                       is_correct, feedback_timestamp, feedback_reason,
                       session_id, turn_id, metadata
                FROM routing_feedback
                WHERE user_id = @UserId";

            // Only a fixed clause is appended here, and the user values stay bound through @UserId
            // and @Limit.
            if (onlyCorrect)
            {
                sql += " AND is_correct = true";
            }

            // With the default limit, at most the 10000 newest rows come back.
            sql += " ORDER BY feedback_timestamp DESC LIMIT @Limit;";

            var result = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", sql, new { UserId = userId, Limit = limit });

            return [.. result.Select(MapToRoutingFeedbackData)];
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取路由反馈数据失败: 用户ID={UserId}", userId);
            // An empty array on failure matches the result for a user with no rows.
            return [];
        }
    }
}
