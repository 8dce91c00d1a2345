/*
 * Builds per-user usage statistics from stored memories and turns them into a preload prediction
 * with a confidence score. AnalyzeUserBehaviorAsync fetches every memory of a user through the
 * memory manager, then five private passes each fill their own fields of one UserBehaviorPattern.
 * PredictUserNeedsAsync reruns that analysis and, when a query is given, collects ids of memories
 * relevant to it. It then applies rule checks to the pattern, and each rule raises Confidence
 * through Math.Max, so the result is the highest triggered score rather than a sum. The other
 * classes only carry the pattern, the prediction input and the output, and no state is kept
 * between calls besides the injected manager and logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sydario.Memory.Core;
using Sydario.Memory.Models;

namespace Sydario.Memory.Preloading
{
    /// <summary>
    /// 用户行为分析器
    /// 设计思路：
    /// 1. 分析用户的历史查询模式和使用习惯
    /// 2. 识别用户的兴趣偏好和行为特征
    /// 3. 预测用户可能的需求和行为
    /// 4. 为记忆预加载提供智能决策支持
    /// </summary>
    public class UserBehaviorAnalyzer
    {
        /// <summary>
        /// The single source of memory data for both analysis and query-based prediction; nothing
        /// is cached, so every analysis call reads through it again.
        /// </summary>
        private readonly IMemoryManager _memoryManager;
        private readonly ILogger<UserBehaviorAnalyzer> _logger;

        public UserBehaviorAnalyzer(
            IMemoryManager memoryManager,
            ILogger<UserBehaviorAnalyzer> logger)
        {
            // Both dependencies are required, so a null argument fails at construction instead of
            // at the first call.
            _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 分析用户行为模式
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>用户行为模式</returns>
        public async Task<UserBehaviorPattern> AnalyzeUserBehaviorAsync(
            string userId,
            CancellationToken cancellationToken = default)
        {
            // Any failure, including one from retrieval, is logged and rethrown unchanged, so
            // callers see the original exception type.
            try
            {
                _logger.LogInformation("开始分析用户行为模式: 用户={UserId}", userId);

                // 获取用户的记忆数据
                var memoryQuery = new MemoryQuery { UserId = userId };
                // The query sets only UserId, so all memories of the user go through every pass
                // below; the passes take the result as an array and divide by its Length.
                var memories = await _memoryManager.RetrieveMemoriesAsync(memoryQuery, cancellationToken);

                // Returning early here also keeps the later divisions by memories.Length away from
                // a zero count.
                if (!memories.Any())
                {
                    _logger.LogInformation("用户 {UserId} 没有记忆数据", userId);
                    // With no memories the pattern keeps its defaults: counts are zero,
                    // MostActiveHour is 0 and MostActiveDayOfWeek is Sunday, the default
                    // DayOfWeek. These defaults can still match the current UTC hour or weekday in
                    // PredictBasedOnTime.
                    return new UserBehaviorPattern { UserId = userId };
                }

                // The five passes below write separate fields of this object, so their order does
                // not matter; a pass whose filtered input is empty leaves its fields at their
                // defaults.
                var pattern = new UserBehaviorPattern
                {
                    UserId = userId,
                    TotalMemories = memories.Length,
                    AnalysisTime = DateTime.UtcNow
                };

                // 分析时间模式
                AnalyzeTimePattern(memories, pattern);

                // 分析内容模式
                AnalyzeContentPattern(memories, pattern);

                // 分析会话模式
                AnalyzeSessionPattern(memories, pattern);

                // 分析重要性模式
                AnalyzeImportancePattern(memories, pattern);

                // 分析标签模式
                AnalyzeTagPattern(memories, pattern);

                _logger.LogInformation("用户行为模式分析完成: 用户={UserId}, 记忆数={Count}", userId, memories.Length);

                return pattern;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "用户行为模式分析失败: 用户={UserId}", userId);
                throw;
            }
        }

        /// <summary>
        /// 预测用户需求
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="context">预测上下文</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>预测结果</returns>
        public async Task<MemoryPrediction> PredictUserNeedsAsync(
            string userId,
            PredictionContext context,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Context may be null; this class reads only CurrentQuery from it, and settings
                // such as ConfidenceThreshold, MaxPredictionCount and Strategy are not consulted
                // here.
                _logger.LogInformation("开始预测用户需求: 用户={UserId}, 上下文={Context}",
                    userId, context?.CurrentQuery ?? "无");

                // 获取用户行为模式
                var behaviorPattern = await AnalyzeUserBehaviorAsync(userId, cancellationToken);

                // Confidence starts at 0.0, and each rule below can only raise it to its own
                // level: query 0.7, hour 0.6, weekday 0.5, session size 0.4, content length 0.3.
                // For example, with no query, a matching weekday and an average of 6 memories per
                // session, the result is max(0.5, 0.4) = 0.5.
                var prediction = new MemoryPrediction
                {
                    UserId = userId,
                    PredictedAt = DateTime.UtcNow,
                    Confidence = 0.0
                };

                // 基于当前查询预测
                if (!string.IsNullOrEmpty(context?.CurrentQuery))
                {
                    // A failure in this call is logged as a warning inside it and does not stop
                    // the remaining rules.
                    await PredictBasedOnQuery(userId, context.CurrentQuery, prediction, cancellationToken);
                }

                // 基于时间模式预测
                PredictBasedOnTime(behaviorPattern, prediction);

                // 基于会话模式预测
                PredictBasedOnSession(behaviorPattern, prediction);

                // 基于内容模式预测
                PredictBasedOnContent(behaviorPattern, prediction);

                _logger.LogInformation("用户需求预测完成: 用户={UserId}, 置信度={Confidence}",
                    userId, prediction.Confidence);

                return prediction;
            }
            catch (Exception ex)
            {
                // An exception from AnalyzeUserBehaviorAsync has already been logged by that
                // method's own catch, so such a failure is logged twice before it propagates.
                _logger.LogError(ex, "用户需求预测失败: 用户={UserId}", userId);
                throw;
            }
        }

        /// <summary>
        /// 分析时间模式
        /// </summary>
        private void AnalyzeTimePattern(MemoryResult[] memories, UserBehaviorPattern pattern)
        {
            // Hour and weekday come from CreatedAt, while the interval below uses LastAccessedAt.
            var timestamps = memories.Select(m => m.Memory.CreatedAt).ToArray();

            // 计算最活跃的时间段
            pattern.MostActiveHour = GetMostActiveHour(timestamps);

            // 计算最活跃的星期几
            pattern.MostActiveDayOfWeek = GetMostActiveDayOfWeek(timestamps);

            // 计算访问间隔
            var accessTimes = memories.Select(m => m.Memory.LastAccessedAt).ToArray();
            // With one memory there is no pair to compare, so AverageAccessInterval stays zero.
            if (accessTimes.Length > 1)
            {
                // Pairs follow the order the manager returned, without sorting by time. For access
                // times 10:00, 10:30 and 10:20, the differences are +30 and −10 minutes, which
                // average to 10 minutes; the cast to long truncates fractional ticks.
                pattern.AverageAccessInterval = TimeSpan.FromTicks((long)accessTimes
                    .Zip(accessTimes.Skip(1), (a, b) => (b - a).Ticks)
                    .Average());
            }

            // 计算最近活跃度
            var now = DateTime.UtcNow;
            // Counts memories created within the last 7 days, measured against the current UTC
            // time.
            var recentCount = memories.Count(m => (now - m.Memory.CreatedAt).TotalDays <= 7);
            // For example, 3 recent memories out of 12 give 0.25; the value is a share of all
            // memories, not a count.
            pattern.RecentActivityLevel = (double)recentCount / memories.Length;
        }

        /// <summary>
        /// 分析内容模式
        /// </summary>
        private void AnalyzeContentPattern(MemoryResult[] memories, UserBehaviorPattern pattern)
        {
            // Each fraction is a type's share of all memories, keyed by the enum's ToString, so
            // the values add up to 1; for example, 6 of 8 gives 0.75.
            var contents = memories.Select(m => m.Memory).ToArray();

            // 分析内容类型分布
            pattern.ContentTypeDistribution = contents
                .GroupBy(m => m.Type)
                .ToDictionary(g => g.Key.ToString(), g => (double)g.Count() / contents.Length);

            // 分析内容长度分布
            var lengths = contents.Where(m => !string.IsNullOrEmpty(m.Content))
                .Select(m => m.Content.Length).ToArray();
            // Memories with null or empty Content are excluded, and if none remain, the three
            // length fields stay 0.
            if (lengths.Any())
            {
                pattern.AverageContentLength = lengths.Average();
                pattern.MaxContentLength = lengths.Max();
                pattern.MinContentLength = lengths.Min();
            }
        }

        /// <summary>
        /// 分析会话模式
        /// </summary>
        private void AnalyzeSessionPattern(MemoryResult[] memories, UserBehaviorPattern pattern)
        {
            var contents = memories.Select(m => m.Memory).ToArray();
            // Memories without a SessionId are ignored, so session figures describe only memories
            // that carry one.
            var sessionGroups = contents.Where(m => !string.IsNullOrEmpty(m.SessionId))
                .GroupBy(m => m.SessionId).ToArray();

            if (sessionGroups.Any())
            {
                // For sessions holding 3, 5 and 7 memories, the average is 5, the maximum is 7 and
                // TotalSessions is 3.
                pattern.AverageMemoriesPerSession = sessionGroups.Average(g => g.Count());
                pattern.MaxMemoriesPerSession = sessionGroups.Max(g => g.Count());
                pattern.TotalSessions = sessionGroups.Length;
            }
        }

        /// <summary>
        /// 分析重要性模式
        /// </summary>
        private void AnalyzeImportancePattern(MemoryResult[] memories, UserBehaviorPattern pattern)
        {
            // Fractions are keyed by the importance value's ToString and divided by the count of
            // all memories.
            var contents = memories.Select(m => m.Memory).ToArray();
            // 分析重要性分布
            pattern.ImportanceDistribution = contents
                .GroupBy(m => m.Importance)
                .ToDictionary(g => g.Key.ToString(), g => (double)g.Count() / contents.Length);

            // 分析高重要性记忆的比例
            var highImportance = contents.Where(m =>
                m.Importance == MemoryImportance.High || m.Importance == MemoryImportance.Critical).ToArray();
            // High and Critical together count as high importance; when there are none, the ratio
            // keeps its default of 0.
            if (highImportance.Any())
            {
                pattern.HighImportanceRatio = (double)highImportance.Length / contents.Length;
            }
        }

        /// <summary>
        /// 分析标签模式
        /// </summary>
        private void AnalyzeTagPattern(MemoryResult[] memories, UserBehaviorPattern pattern)
        {
            // Tags are counted across all memories by exact string match with the default
            // comparer, so tags that differ only in case are counted separately.
            var contents = memories.Select(m => m.Memory).ToArray();
            // 分析标签频率
            var allTags = contents.Where(m => m.Tags != null && m.Tags.Any())
                .SelectMany(m => m.Tags!).ToArray();

            if (allTags.Any())
            {
                // A memory that lists the same tag twice counts it twice, since SelectMany keeps
                // duplicates.
                pattern.TagFrequency = allTags
                    .GroupBy(t => t)
                    .ToDictionary(g => g.Key, g => g.Count());

                // 获取最常用的标签
                pattern.MostUsedTags = pattern.TagFrequency
                    .OrderByDescending(kv => kv.Value)
                    .Take(10)
                    .Select(kv => kv.Key)
                    .ToArray();
            }
        }

        /// <summary>
        /// 基于查询预测
        /// </summary>
        private async Task PredictBasedOnQuery(string userId, string query, MemoryPrediction prediction, CancellationToken cancellationToken)
        {
            // The catch takes every exception, including cancellation, so a canceled or failed
            // lookup leaves the prediction without query-based ids and the caller continues.
            try
            {
                // 获取查询相关的记忆
                var relevantMemories = await _memoryManager.GetRelevantMemoriesAsync(userId, query, 10, cancellationToken);

                if (relevantMemories.Any())
                {
                    // The list is new for each prediction, so these ids are the only entries it
                    // holds.
                    prediction.PredictedMemoryIds.AddRange(relevantMemories.Select(r => r.MemoryId));
                    // Relevant memories lift confidence to at least 0.7, the highest level any
                    // rule here sets.
                    prediction.Confidence = Math.Max(prediction.Confidence, 0.7); // 查询相关性提供高置信度
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "基于查询预测失败: 用户={UserId}, 查询={Query}", userId, query);
            }
        }

        /// <summary>
        /// 基于时间模式预测
        /// </summary>
        private void PredictBasedOnTime(UserBehaviorPattern pattern, MemoryPrediction prediction)
        {
            // The clock is read as UTC and compared directly with the hour and weekday taken from
            // the stored CreatedAt values.
            var currentHour = DateTime.UtcNow.Hour;
            var currentDayOfWeek = DateTime.UtcNow.DayOfWeek;

            // 如果是用户的活跃时间，提高置信度
            if (currentHour == pattern.MostActiveHour)
            {
                // A match on the hour lifts confidence to at least 0.6.
                prediction.Confidence = Math.Max(prediction.Confidence, 0.6);
            }

            // This check is independent of the hour check; when both match, the 0.6 from the hour
            // check is kept because Math.Max does not lower it.
            if (currentDayOfWeek == pattern.MostActiveDayOfWeek)
            {
                prediction.Confidence = Math.Max(prediction.Confidence, 0.5);
            }
        }

        /// <summary>
        /// 基于会话模式预测
        /// </summary>
        private void PredictBasedOnSession(UserBehaviorPattern pattern, MemoryPrediction prediction)
        {
            // The comparison is strict, so an average of exactly 5 memories per session does not
            // trigger this rule.
            if (pattern.AverageMemoriesPerSession > 5)
            {
                // 用户通常有多个相关会话，预测可能需要相关记忆
                prediction.Confidence = Math.Max(prediction.Confidence, 0.4);
            }
        }

        /// <summary>
        /// 基于内容模式预测
        /// </summary>
        private void PredictBasedOnContent(UserBehaviorPattern pattern, MemoryPrediction prediction)
        {
            // 基于用户的内容偏好预测
            if (pattern.AverageContentLength > 500) // 偏好详细内容
            {
                // The comparison is strict, so an average length of exactly 500 characters does
                // not count; an average of 0, as when no memory has content, never triggers it.
                prediction.Confidence = Math.Max(prediction.Confidence, 0.3);
            }
        }



        /// <summary>
        /// 获取最活跃的小时
        /// </summary>
        private int GetMostActiveHour(DateTime[] times)
        {
            // GroupBy yields groups in order of first appearance, and OrderByDescending is stable,
            // so on a tie the hour seen first in the input wins. The fallback of 12 applies only
            // to an empty array, which the caller never passes.
            return times.GroupBy(t => t.Hour)
                       .OrderByDescending(g => g.Count())
                       .FirstOrDefault()?.Key ?? 12;
        }

        /// <summary>
        /// 获取最活跃的星期几
        /// </summary>
        private DayOfWeek GetMostActiveDayOfWeek(DateTime[] times)
        {
            // Ties are resolved the same way as for hours, favoring the weekday that appears
            // first; Monday is returned only for an empty array.
            return times.GroupBy(t => t.DayOfWeek)
                       .OrderByDescending(g => g.Count())
                       .FirstOrDefault()?.Key ?? DayOfWeek.Monday;
        }
    }

    /// <summary>
    /// 用户行为模式
    /// </summary>
    public class UserBehaviorPattern
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// 分析时间
        /// </summary>
        public DateTime AnalysisTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 总记忆数
        /// </summary>
        public int TotalMemories { get; set; }

        /// <summary>
        /// 最活跃的小时（24小时制）
        /// </summary>
        public int MostActiveHour { get; set; }

        /// <summary>
        /// 最活跃的星期几
        /// </summary>
        public DayOfWeek MostActiveDayOfWeek { get; set; }

        /// <summary>
        /// 平均访问间隔
        /// </summary>
        public TimeSpan AverageAccessInterval { get; set; }

        /// <summary>
        /// 最近活跃度（0-1）
        /// </summary>
        public double RecentActivityLevel { get; set; }

        /// <summary>
        /// 内容类型分布
        /// </summary>
        public Dictionary<string, double> ContentTypeDistribution { get; set; } = new();

        /// <summary>
        /// 平均内容长度
        /// </summary>
        public double AverageContentLength { get; set; }

        /// <summary>
        /// 最大内容长度
        /// </summary>
        public int MaxContentLength { get; set; }

        /// <summary>
        /// 最小内容长度
        /// </summary>
        public int MinContentLength { get; set; }

        /// <summary>
        /// 平均每个会话的记忆数
        /// </summary>
        public double AverageMemoriesPerSession { get; set; }

        /// <summary>
        /// 每个会话的最大记忆数
        /// </summary>
        public int MaxMemoriesPerSession { get; set; }

        /// <summary>
        /// 总会话数
        /// </summary>
        public int TotalSessions { get; set; }

        /// <summary>
        /// 重要性分布
        /// </summary>
        public Dictionary<string, double> ImportanceDistribution { get; set; } = new();

        /// <summary>
        /// 高重要性记忆比例
        /// </summary>
        public double HighImportanceRatio { get; set; }

        /// <summary>
        /// 标签频率
        /// </summary>
        public Dictionary<string, int> TagFrequency { get; set; } = new();

        /// <summary>
        /// 最常用标签
        /// </summary>
        public string[] MostUsedTags { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// 预测上下文
    /// </summary>
    public class PredictionContext
    {
        /// <summary>
        /// 当前查询
        /// </summary>
        public string? CurrentQuery { get; set; }

        /// <summary>
        /// 当前会话ID
        /// </summary>
        public string? CurrentSessionId { get; set; }

        /// <summary>
        /// 预测时间范围
        /// </summary>
        public TimeSpan PredictionTimeRange { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// 置信度阈值
        /// </summary>
        public double ConfidenceThreshold { get; set; } = 0.5;

        /// <summary>
        /// 最大预测数量
        /// </summary>
        public int MaxPredictionCount { get; set; } = 20;

        /// <summary>
        /// 预测策略
        /// </summary>
        public PredictionStrategy Strategy { get; set; } = PredictionStrategy.Combined;

        /// <summary>
        /// 额外的上下文信息
        /// </summary>
        public Dictionary<string, object?> Metadata { get; set; } = new();
    }

    /// <summary>
    /// 记忆预测结果
    /// </summary>
    public class MemoryPrediction
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// 预测时间
        /// </summary>
        public DateTime PredictedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 预测的记忆ID列表
        /// </summary>
        public List<string> PredictedMemoryIds { get; set; } = new();

        /// <summary>
        /// 预测置信度（0-1）
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 预测策略
        /// </summary>
        public PredictionStrategy Strategy { get; set; }

        /// <summary>
        /// 预测原因
        /// </summary>
        public string[] PredictionReasons { get; set; } = Array.Empty<string>();

        /// <summary>
        /// 额外的预测信息
        /// </summary>
        public Dictionary<string, object?> Metadata { get; set; } = new();
    }
}
