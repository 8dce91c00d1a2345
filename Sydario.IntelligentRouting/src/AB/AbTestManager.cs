/*
 * Runs A/B experiments kept in the PostgreSQL tables ab_experiments and ab_samples, using the
 * injected service against the "sydario" database. A caller finds the running experiment, assigns
 * each user to variant "a" or "b" by hashing the user ID against the experiment's traffic split,
 * and records a sample per request. Later, the samples are aggregated per variant and the two
 * aggregates are compared by a weighted score. Every database-backed method catches all
 * exceptions, logs them, and returns null, "a", or nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.AB
{
    /// <summary>
    /// A/B实验管理器
    /// </summary>
    public class AbTestManager
    {
        private readonly IWslContainerdLogger _logger;
        private readonly IPostgreSQLService _pgService;
        private readonly Random _random = new();

        public AbTestManager(IWslContainerdLogger logger, IPostgreSQLService pgService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _pgService = pgService ?? throw new ArgumentNullException(nameof(pgService));
        }

        /// <summary>
        /// 获取当前运行中的全局路由级 A/B 实验（experiment_type='routing'）
        /// </summary>
        public async Task<ActiveAbExperiment?> GetActiveRoutingExperimentAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // If several experiments are running, only one is returned: the most recently
                // started, with never-started rows sorted last and creation time breaking ties.
                var row = (await _pgService.ExecuteQueryAsync<dynamic>("sydario", @"
                SELECT id, name, model_a, model_b, traffic_split_a
                FROM ab_experiments
                WHERE status = 'running'
                ORDER BY started_at DESC NULLS LAST, created_at DESC
                LIMIT 1", null)).FirstOrDefault();

                // Having no running experiment gives the same null as a failed query, so callers
                // cannot tell the two apart.
                if (row == null) return null;

                return new ActiveAbExperiment
                {
                    Id = (Guid)row.id,
                    Name = (string)row.name,
                    ModelA = (string)row.model_a,
                    ModelB = (string)row.model_b,
                    TrafficSplitA = row.traffic_split_a == null ? 0.5f : Convert.ToSingle(row.traffic_split_a)
                };
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the stack trace.
                _logger.LogWarning("查询运行中 A/B 实验失败: {Error}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 为请求选择A/B变体（基于用户ID哈希）
        /// </summary>
        public async Task<string> SelectVariantAsync(
            Guid experimentId,
            string userId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // 获取实验配置
                var experiment = (await _pgService.ExecuteQueryAsync<dynamic>(
                    "sydario",
                    "SELECT model_a, model_b, traffic_split_a FROM ab_experiments WHERE id = @id AND status = 'running'",
                    new { id = experimentId })).FirstOrDefault();

                if (experiment == null)
                {
                    // An unknown experiment, or one that is no longer running, sends every user to
                    // "a".
                    _logger.LogWarning("实验不存在或未运行: {0}", experimentId);
                    return "a"; // 默认回退到A
                }

                // 基于用户ID的一致性哈希（确保同一用户总是访问同一变体）
                var hash = GetStableHash(userId);
                float trafficSplit = (float)experiment.traffic_split_a;

                // The remainder of hash % 100 lies in -99..99, Abs maps it to 0..99, and dividing
                // by 100 gives 0.00..0.99. For example, a hash of -1234567 gives -67, then 0.67.
                // With a split of 0.70 that user gets "a". A split of 0 always yields "b", and a
                // split of 1.0 always yields "a".
                var normalizedHash = (Math.Abs(hash % 100)) / 100.0f;

                var variant = normalizedHash < trafficSplit ? "a" : "b";

                _logger.LogDebug("用户 {0} 分配到变体 {1}（阈值: {2:F2}, 分割: {3:F2}）",
                    userId, variant, normalizedHash, trafficSplit);

                return variant;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "选择变体失败，回退到A");
                // This includes a null userId, which makes the UTF-8 encoding in GetStableHash
                // throw.
                return "a";
            }
        }

        /// <summary>
        /// 记录A/B样本（用于后续统计分析）
        /// </summary>
        public async Task RecordSampleAsync(
            Guid experimentId,
            string userId,
            string variant,
            string inputText,
            string outputText,
            int latencyMs,
            int? userFeedback = null,
            Dictionary<string, object>? metadata = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The metadata dictionary is serialized to JSON text and cast to JSONB inside the
                // SQL. Null metadata is stored as NULL.
                var sql = @"
                INSERT INTO ab_samples (id, experiment_id, user_id, variant, input_text, output_text, latency_ms, user_feedback, metadata)
                VALUES (@id, @experimentId, @userId, @variant, @inputText, @outputText, @latencyMs, @userFeedback, CAST(@metadata AS JSONB))";

                var param = new
                {
                    id = Guid.NewGuid(),
                    experimentId,
                    userId,
                    variant,
                    inputText,
                    outputText,
                    latencyMs,
                    userFeedback,
                    metadata = metadata != null ? JsonSerializer.Serialize(metadata) : null
                };

                await _pgService.ExecuteNonQueryAsync("sydario", sql, param);

                _logger.LogDebug("A/B样本已记录: 实验={0}, 变体={1}", experimentId, variant);
            }
            catch (Exception ex)
            {
                // Failures are swallowed, so the caller never learns that a sample was lost.
                _logger.LogError(ex, "记录A/B样本失败");
            }
        }

        /// <summary>
        /// 获取实验统计数据
        /// </summary>
        public async Task<AbExperimentStats?> GetExperimentStatsAsync(
            Guid experimentId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Rows with no feedback count as 0 in avg_feedback, not skipped, which pulls the
                // average toward 0 as unrated samples accumulate.
                var sql = @"
                SELECT 
                    variant,
                    COUNT(*) as total_samples,
                    AVG(latency_ms) as avg_latency,
                    AVG(CASE WHEN user_feedback IS NOT NULL THEN user_feedback ELSE 0 END) as avg_feedback
                FROM ab_samples
                WHERE experiment_id = @experimentId
                GROUP BY variant";

                var results = await _pgService.ExecuteQueryAsync<dynamic>(
                    "sydario",
                    sql,
                    new { experimentId });

                var resultArray = results.ToArray();
                // An experiment with no samples returns null, the same as an error.
                if (resultArray.Length == 0)
                    return null;

                var stats = new AbExperimentStats
                {
                    ExperimentId = experimentId
                };

                foreach (var row in resultArray)
                {
                    string variant = row.variant;
                    var variantStats = new VariantStats
                    {
                        Variant = variant,
                        TotalSamples = (int)(long)row.total_samples,
                        AvgLatencyMs = row.avg_latency != null ? (double)row.avg_latency : 0,
                        AvgFeedback = row.avg_feedback != null ? (double)row.avg_feedback : 0
                    };

                    // Variant labels other than "a" and "b" are dropped. A variant with no samples
                    // leaves its property null, which makes DecideWinner return null.
                    if (variant == "a")
                        stats.VariantA = variantStats;
                    else if (variant == "b")
                        stats.VariantB = variantStats;
                }

                return stats;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取实验统计失败");
                return null;
            }
        }

        /// <summary>
        /// 判定实验胜者（简单规则：平均反馈分高者胜出）
        /// </summary>
        public string? DecideWinner(AbExperimentStats stats, double significanceLevel = 0.05)
        {
            if (stats.VariantA == null || stats.VariantB == null)
                return null;

            // Worked example: A with feedback 0.6 and latency 1000 ms scores 0.8*0.7 + 0.8*0.3 =
            // 0.80. B with feedback 0.2 and latency 500 ms scores 0.6*0.7 + 0.9*0.3 = 0.69. The
            // gap of 0.11 is not below 0.1, so "a" wins. Any gap under 0.1 returns "tie".
            double scoreA = CalculateVariantScore(stats.VariantA);
            double scoreB = CalculateVariantScore(stats.VariantB);

            // 简单对比（生产环境应使用统计显著性检验如t-test）
            if (Math.Abs(scoreA - scoreB) < 0.1)
                return "tie"; // 差异不显著

            return scoreA > scoreB ? "a" : "b";
        }

        private double CalculateVariantScore(VariantStats variant)
        {
            // 综合评分：反馈权重70% + 延迟惩罚30%
            double feedbackScore = (variant.AvgFeedback + 1) / 2.0; // [-1,1] -> [0,1]
            // This term rewards speed: 0 ms gives 1.0, 2500 ms gives 0.5, and 5000 ms or more is
            // clamped to 0.
            double latencyPenalty = Math.Max(0, 1.0 - variant.AvgLatencyMs / 5000.0); // 5s为基准

            return feedbackScore * 0.7 + latencyPenalty * 0.3;
        }

        // 跨进程稳定的哈希值
        private static int GetStableHash(string value)
        {
            // A SHA-256 digest of the UTF-8 bytes gives the same value in every process, unlike
            // string.GetHashCode, which .NET randomizes per process. The first four digest bytes
            // become the int in the machine's byte order.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
            return BitConverter.ToInt32(bytes, 0);
        }
    }
}
