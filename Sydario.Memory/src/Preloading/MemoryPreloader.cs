/*
 * Picks memory IDs for a user, a session or a query text and returns them as a PreloadResult; it
 * returns IDs only, not the memory content. Each public preload method follows the same pattern.
 * It starts a stopwatch and builds the result, chooses the IDs, turns any exception into a failed
 * result, then records the duration and folds it into one shared statistics object in the finally
 * block. The per-user path dispatches on context.Strategy to one private strategy method.
 * GetStatisticsAsync hands out that same statistics object, and ClearCacheAsync zeroes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.Memory.Core;
using Sydario.Memory.Models;
using Microsoft.Extensions.Logging;

namespace Sydario.Memory.Preloading;

/// <summary>
/// 记忆预加载器
/// </summary>
public class MemoryPreloader : IMemoryPreloader
{
    /// <summary>
    /// Queried by every strategy except the intelligent one, through either RetrieveMemoriesAsync
    /// or GetRelevantMemoriesAsync.
    /// </summary>
    private readonly IMemoryManager _memoryManager;
    /// <summary>
    /// Used only by the intelligent and behavior strategies.
    /// </summary>
    private readonly UserBehaviorAnalyzer _behaviorAnalyzer;
    private readonly ILogger<MemoryPreloader> _logger;
    /// <summary>
    /// One running tally per preloader instance, updated after every public preload call whether it
    /// succeeded or failed.
    /// </summary>
    private readonly PreloadStatistics _statistics;

    /// <summary>
    /// 初始化记忆预加载器
    /// </summary>
    /// <param name="memoryManager">记忆管理器</param>
    /// <param name="behaviorAnalyzer">行为分析器</param>
    /// <param name="logger">日志记录器</param>
    public MemoryPreloader(
        IMemoryManager memoryManager,
        UserBehaviorAnalyzer behaviorAnalyzer,
        ILogger<MemoryPreloader> logger)
    {
        // Null dependencies fail here in the constructor instead of at the first preload.
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _behaviorAnalyzer = behaviorAnalyzer ?? throw new ArgumentNullException(nameof(behaviorAnalyzer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _statistics = new PreloadStatistics();
    }

    /// <summary>
    /// 预加载用户记忆
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="context">预加载上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预加载结果</returns>
    public async Task<PreloadResult> PreloadUserMemoriesAsync(
        string userId,
        PreloadContext context,
        CancellationToken cancellationToken = default)
    {
        // Started before the try so the duration recorded in finally also covers runs that throw.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Strategy is copied up front so a failed result still reports which strategy was
        // requested; context is read here, outside the try, so a null context escapes as an
        // exception instead of becoming a failed result.
        var result = new PreloadResult
        {
            Strategy = context.Strategy,
            PreloadedAt = DateTime.UtcNow
        };

        try
        {
            _logger.LogInformation("开始预加载用户记忆: 用户={UserId}, 策略={Strategy}, 最大数量={MaxCount}", 
                userId, context.Strategy, context.MaxCount);

            // Each arm awaits one strategy; any enum value not listed, such as an undefined cast
            // integer, falls to the intelligent strategy.
            IEnumerable<string> memoryIds = context.Strategy switch
            {
                PreloadStrategy.Intelligent => await PreloadIntelligentlyAsync(userId, context, cancellationToken),
                PreloadStrategy.TimeBased => await PreloadByTimeAsync(userId, context, cancellationToken),
                PreloadStrategy.FrequencyBased => await PreloadByFrequencyAsync(userId, context, cancellationToken),
                PreloadStrategy.RelevanceBased => await PreloadByRelevanceAsync(userId, context, cancellationToken),
                PreloadStrategy.ImportanceBased => await PreloadByImportanceAsync(userId, context, cancellationToken),
                PreloadStrategy.SessionBased => await PreloadBySessionAsync(userId, context, cancellationToken),
                PreloadStrategy.BehaviorBased => await PreloadByBehaviorAsync(userId, context, cancellationToken),
                _ => await PreloadIntelligentlyAsync(userId, context, cancellationToken)
            };

            // The strategies return lazy LINQ sequences, so their sorting and selection actually
            // run here, inside the try, where a failure becomes a failed result.
            result.PreloadedMemoryIds = memoryIds.ToArray();
            result.PreloadedCount = result.PreloadedMemoryIds.Length;
            result.Success = true;

            _logger.LogInformation("用户记忆预加载完成: 用户={UserId}, 预加载数量={Count}, 耗时={Duration}ms", 
                userId, result.PreloadedCount, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // Catching Exception also catches OperationCanceledException from the token, so
            // cancellation is reported through Success and ErrorMessage instead of being rethrown.
            _logger.LogError(ex, "用户记忆预加载失败: 用户={UserId}", userId);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on both paths, so every call, failed or not, adds one entry to the statistics.
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;
            
            // 更新统计信息
            UpdateStatistics(result);
        }

        // Callers learn about failure only through Success and ErrorMessage.
        return result;
    }

    /// <summary>
    /// 预加载会话记忆
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="sessionId">会话ID</param>
    /// <param name="context">预加载上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预加载结果</returns>
    public async Task<PreloadResult> PreloadSessionMemoriesAsync(
        string userId,
        string sessionId,
        PreloadContext context,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var result = new PreloadResult
        {
            Strategy = context.Strategy,
            PreloadedAt = DateTime.UtcNow
        };

        try
        {
            _logger.LogInformation("开始预加载会话记忆: 用户={UserId}, 会话={SessionId}, 策略={Strategy}", 
                userId, sessionId, context.Strategy);

            // 构建查询条件
            var query = new MemoryQuery
            {
                UserId = userId,
                SessionId = sessionId,
                MaxResults = context.MaxCount
            };

            // 按策略选择排序方式
            switch (context.Strategy)
            {
                // Every case issues the same unsorted query capped at MaxCount; only the in-memory
                // sort key differs, so ordering applies just to the rows the manager returned.
                // Here the newest CreatedAt comes first.
                case PreloadStrategy.TimeBased:
                    // 按时间排序
                    var memories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
                    result.PreloadedMemoryIds = memories
                        .OrderByDescending(m => m.Memory.CreatedAt)
                        .Take(context.MaxCount)
                        .Select(m => m.Memory.Id)
                        .ToArray();
                    break;

                // Highest Importance first among the retrieved rows.
                case PreloadStrategy.ImportanceBased:
                    // 按重要性排序
                    var importantMemories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
                    result.PreloadedMemoryIds = importantMemories
                        .OrderByDescending(m => m.Memory.Importance)
                        .Take(context.MaxCount)
                        .Select(m => m.Memory.Id)
                        .ToArray();
                    break;

                // Every other strategy, including Intelligent and FrequencyBased, ranks by the
                // RelevanceScore that comes with each retrieved row.
                default:
                    // 默认按相关度排序
                    var relevantMemories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
                    result.PreloadedMemoryIds = relevantMemories
                        .OrderByDescending(m => m.RelevanceScore)
                        .Take(context.MaxCount)
                        .Select(m => m.Memory.Id)
                        .ToArray();
                    break;
            }

            // The count is taken from the array, so it always matches the IDs returned.
            result.PreloadedCount = result.PreloadedMemoryIds.Length;
            result.Success = true;

            _logger.LogInformation("会话记忆预加载完成: 用户={UserId}, 会话={SessionId}, 预加载数量={Count}", 
                userId, sessionId, result.PreloadedCount);
        }
        catch (Exception ex)
        {
            // Same failure handling as the per-user path: the session and user IDs are logged and
            // the message is stored on the result.
            _logger.LogError(ex, "会话记忆预加载失败: 用户={UserId}, 会话={SessionId}", userId, sessionId);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            // Timing and statistics are recorded even when retrieval threw.
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;
            UpdateStatistics(result);
        }

        return result;
    }

    /// <summary>
    /// 预加载相关记忆
    /// </summary>
    /// <param name="query">查询文本</param>
    /// <param name="context">预加载上下文</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预加载结果</returns>
    public async Task<PreloadResult> PreloadRelatedMemoriesAsync(
        string query,
        PreloadContext context,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var result = new PreloadResult
        {
            Strategy = context.Strategy,
            PreloadedAt = DateTime.UtcNow
        };

        try
        {
            // Logged at debug level, unlike the user and session paths, which log at information
            // level.
            _logger.LogDebug("开始预加载相关记忆: 查询={Query}, 策略={Strategy}", query, context.Strategy);

            // 从上下文中提取用户ID
            var userId = context.Metadata.GetValueOrDefault("userId", "").ToString();
            // A missing "userId" key yields the "" default, and a non-string value is turned into
            // text by ToString; an empty result stops the preload.
            if (string.IsNullOrEmpty(userId))
            {
                // Thrown inside the try, so the caller gets Success false with this message, not
                // an exception.
                throw new ArgumentException("预加载相关记忆需要用户ID");
            }

            // 获取相关记忆
            var relevantMemories = await _memoryManager.GetRelevantMemoriesAsync(
                userId, query, context.MaxCount, cancellationToken);

            // The manager is already asked for MaxCount results, but they are re-sorted by
            // RelevanceScore and capped again here. Items from this call expose MemoryId directly
            // rather than Memory.Id.
            result.PreloadedMemoryIds = relevantMemories
                .OrderByDescending(m => m.RelevanceScore)
                .Take(context.MaxCount)
                .Select(m => m.MemoryId)
                .ToArray();

            result.PreloadedCount = result.PreloadedMemoryIds.Length;
            result.Success = true;

            _logger.LogDebug("相关记忆预加载完成: 查询={Query}, 预加载数量={Count}", query, result.PreloadedCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "相关记忆预加载失败: 查询={Query}", query);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;
            UpdateStatistics(result);
        }

        return result;
    }

    /// <summary>
    /// 获取预加载统计信息
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>预加载统计信息</returns>
    public Task<PreloadStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        // Returns the live object, not a copy, so its values keep changing as later preloads
        // complete.
        return Task.FromResult(_statistics);
    }

    /// <summary>
    /// 清理预加载缓存
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理是否成功</returns>
    public Task<bool> ClearCacheAsync(CancellationToken cancellationToken = default)
    {
        // This class keeps no preloaded IDs, so clearing only resets the statistics fields.
        try
        {
            _logger.LogInformation("清理预加载缓存");
            
            // 清理统计信息
            _statistics.TotalPreloads = 0;
            _statistics.SuccessfulPreloads = 0;
            _statistics.FailedPreloads = 0;
            _statistics.AveragePreloadTime = TimeSpan.Zero;
            _statistics.AveragePreloadCount = 0;
            _statistics.CacheHitRate = 0;
            _statistics.Accuracy = 0;
            _statistics.Efficiency = 0;
            // LastUpdated is set to the reset time instead of being zeroed.
            _statistics.LastUpdated = DateTime.UtcNow;

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清理预加载缓存失败");
            return Task.FromResult(false);
        }
    }

    #region 预加载策略实现

    /// <summary>
    /// 智能预加载策略
    /// </summary>
    private async Task<IEnumerable<string>> PreloadIntelligentlyAsync(
        string userId, PreloadContext context, CancellationToken cancellationToken)
    {
        // 使用行为分析器预测用户需求
        var predictionContext = new PredictionContext
        {
            CurrentQuery = context.Metadata.GetValueOrDefault("query", "").ToString() ?? "",
            CurrentSessionId = context.Metadata.GetValueOrDefault("sessionId", "").ToString() ?? "",
            MaxPredictionCount = context.MaxCount,
            Strategy = PredictionStrategy.Combined
        };

        // Query text and session ID come from Metadata, with missing keys becoming "", and are
        // handed to the analyzer's Combined prediction.
        var prediction = await _behaviorAnalyzer.PredictUserNeedsAsync(userId, predictionContext, cancellationToken);
        // The result is capped again even though MaxPredictionCount was set, so a larger
        // prediction never exceeds MaxCount.
        return prediction.PredictedMemoryIds.Take(context.MaxCount);
    }

    /// <summary>
    /// 基于时间的预加载策略
    /// </summary>
    private async Task<IEnumerable<string>> PreloadByTimeAsync(
        string userId, PreloadContext context, CancellationToken cancellationToken)
    {
        // Sorting is done by the memory manager here (newest CreatedAt first, at most MaxCount),
        // so no in-memory ordering is needed afterwards.
        var query = new MemoryQuery
        {
            UserId = userId,
            MaxResults = context.MaxCount,
            SortField = MemorySortField.CreatedAt,
            SortDirection = SortDirection.Descending
        };

        // 如果有时间范围限制
        if (context.TimeRange != null)
        {
            // Either bound may be null and is passed through unchanged; TimeRange.Duration is not
            // used.
            query.CreatedAfter = context.TimeRange.StartTime;
            query.CreatedBefore = context.TimeRange.EndTime;
        }

        var memories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
        return memories.Select(m => m.Memory.Id);
    }

    /// <summary>
    /// 基于频率的预加载策略
    /// </summary>
    private async Task<IEnumerable<string>> PreloadByFrequencyAsync(
        string userId, PreloadContext context, CancellationToken cancellationToken)
    {
        // Fetches a window of twice MaxCount unsorted rows, then ranks them by AccessCount. For
        // example, MaxCount 50 retrieves up to 100 rows and keeps the 50 most accessed. Memories
        // outside the window are never considered.
        var query = new MemoryQuery
        {
            UserId = userId,
            MaxResults = context.MaxCount * 2 // 获取更多记忆用于筛选
        };

        var memories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
        
        // 按访问次数排序，选择访问频率高的记忆
        return memories
            .OrderByDescending(m => m.Memory.AccessCount)
            .Take(context.MaxCount)
            .Select(m => m.Memory.Id);
    }

    /// <summary>
    /// 基于相关度的预加载策略
    /// </summary>
    private async Task<IEnumerable<string>> PreloadByRelevanceAsync(
        string userId, PreloadContext context, CancellationToken cancellationToken)
    {
        // Without a "query" entry this falls back to the time strategy, which still honours
        // context.TimeRange.
        var queryText = context.Metadata.GetValueOrDefault("query", "").ToString() ?? "";
        if (string.IsNullOrEmpty(queryText))
        {
            // 如果没有查询文本，使用时间策略
            return await PreloadByTimeAsync(userId, context, cancellationToken);
        }

        // IDs are returned in whatever order the manager gives, without re-sorting here.
        var relevantMemories = await _memoryManager.GetRelevantMemoriesAsync(
            userId, queryText, context.MaxCount, cancellationToken);

        return relevantMemories.Select(m => m.MemoryId);
    }

    /// <summary>
    /// 基于重要性的预加载策略
    /// </summary>
    private async Task<IEnumerable<string>> PreloadByImportanceAsync(
        string userId, PreloadContext context, CancellationToken cancellationToken)
    {
        // Uses the same twice-MaxCount window as the frequency strategy, ranked by Importance
        // instead.
        var query = new MemoryQuery
        {
            UserId = userId,
            MaxResults = context.MaxCount * 2 // 获取更多记忆用于筛选
        };

        var memories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
        
        // 按重要性排序
        return memories
            .OrderByDescending(m => m.Memory.Importance)
            .Take(context.MaxCount)
            .Select(m => m.Memory.Id);
    }

    /// <summary>
    /// 基于会话的预加载策略
    /// </summary>
    private async Task<IEnumerable<string>> PreloadBySessionAsync(
        string userId, PreloadContext context, CancellationToken cancellationToken)
    {
        var sessionId = context.Metadata.GetValueOrDefault("sessionId", "").ToString() ?? "";
        // With no session ID, it fetches up to MaxCount of the user's memories in the manager's
        // default order, groups them by SessionId and keeps the group whose latest CreatedAt is
        // newest. For example, A(s1, 10), B(s2, 12) and C(s1, 11) give maxima s1=11 and s2=12, so
        // only [B] is returned.
        if (string.IsNullOrEmpty(sessionId))
        {
            // 如果没有会话ID，返回最近的记忆
            var query = new MemoryQuery
            {
                UserId = userId,
                MaxResults = context.MaxCount
            };

            var memories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
            var recentSession = memories
                .GroupBy(m => m.Memory.SessionId)
                .OrderByDescending(g => g.Max(m => m.Memory.CreatedAt))
                .FirstOrDefault();

            // An empty fetch leaves FirstOrDefault null, which yields an empty sequence. Otherwise
            // only that one session's fetched rows come back, often fewer than MaxCount.
            return recentSession?.Take(context.MaxCount).Select(m => m.Memory.Id) ?? Enumerable.Empty<string>();
        }

        // With a session ID, the memories are returned in the manager's order, with no in-memory
        // sort.
        var sessionQuery = new MemoryQuery
        {
            UserId = userId,
            SessionId = sessionId,
            MaxResults = context.MaxCount
        };

        var sessionMemories = await _memoryManager.RetrieveMemoriesAsync(sessionQuery, cancellationToken);
        return sessionMemories.Select(m => m.Memory.Id);
    }

    /// <summary>
    /// 基于行为的预加载策略
    /// </summary>
    private async Task<IEnumerable<string>> PreloadByBehaviorAsync(
        string userId, PreloadContext context, CancellationToken cancellationToken)
    {
        // 分析用户行为模式
        var behaviorPattern = await _behaviorAnalyzer.AnalyzeUserBehaviorAsync(userId, cancellationToken);
        
        // 基于行为模式生成查询
        var query = new MemoryQuery
        {
            UserId = userId,
            MaxResults = context.MaxCount
        };

        // 根据行为模式调整查询条件
        if (behaviorPattern.MostUsedTags.Any())
        {
            // At most five of the analyzer's most-used tags become the tag filter; with no tags,
            // the query stays unfiltered.
            query.Tags = behaviorPattern.MostUsedTags.Take(5).ToArray();
        }

        // Up to MaxCount rows are ranked by Importance, and ties are broken by higher AccessCount.
        var memories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);
        
        // 按重要性和访问频率综合排序
        return memories
            .OrderByDescending(m => m.Memory.Importance)
            .ThenByDescending(m => m.Memory.AccessCount)
            .Take(context.MaxCount)
            .Select(m => m.Memory.Id);
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// 更新统计信息
    /// </summary>
    private void UpdateStatistics(PreloadResult result)
    {
        // Incremented first, so TotalPreloads - 1 below is the number of runs already averaged.
        _statistics.TotalPreloads++;
        
        if (result.Success)
        {
            _statistics.SuccessfulPreloads++;
        }
        else
        {
            _statistics.FailedPreloads++;
        }

        // 更新平均预加载时间
        var totalTime = _statistics.AveragePreloadTime.TotalMilliseconds * (_statistics.TotalPreloads - 1) + result.Duration.TotalMilliseconds;
        // Running mean: (old average × previous count + new value) / new count. For example, an
        // average of 100 ms over 3 runs plus a 200 ms run gives (300 + 200) / 4 = 125 ms. After a
        // ClearCacheAsync reset, the next run's value becomes the average.
        _statistics.AveragePreloadTime = TimeSpan.FromMilliseconds(totalTime / _statistics.TotalPreloads);

        // 更新平均预加载数量
        var totalCount = _statistics.AveragePreloadCount * (_statistics.TotalPreloads - 1) + result.PreloadedCount;
        // Failed runs count here with 0 IDs. For example, an average of 40 over 4 runs plus a
        // failure gives 160 / 5 = 32.
        _statistics.AveragePreloadCount = totalCount / _statistics.TotalPreloads;

        // Stamped on every update, so it marks the most recent preload.
        _statistics.LastUpdated = DateTime.UtcNow;
    }

    #endregion
}
