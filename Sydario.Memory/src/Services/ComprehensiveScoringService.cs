/*
 * Scores how well one stored memory fits a query by combining five component scores into one
 * weighted value between 0 and 1. The injected relevance scorer supplies semantic similarity, time
 * decay, access frequency and importance. Context relevance is computed here from tag and
 * metadata-key matches against the query text, plus a fixed session part. The single-memory method
 * does the work, and the batch method fans it out concurrently over an array. Each result keeps
 * the raw component scores and the weight set used, so a caller can see how the final number was
 * made.
 */
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Microsoft.Extensions.Logging;

namespace Sydario.Memory.Services;

/// <summary>
/// 综合评分结果
/// </summary>
public class ComprehensiveScoreResult
{
    /// <summary>
    /// 记忆ID
    /// </summary>
    public string MemoryId { get; set; } = string.Empty;

    /// <summary>
    /// 查询
    /// </summary>
    public string Query { get; set; } = string.Empty;

    /// <summary>
    /// 综合评分
    /// </summary>
    public float ComprehensiveScore { get; set; }

    /// <summary>
    /// 语义相似度评分
    /// </summary>
    public float SemanticScore { get; set; }

    /// <summary>
    /// 时间衰减评分
    /// </summary>
    public float TimeDecayScore { get; set; }

    /// <summary>
    /// 访问频率评分
    /// </summary>
    public float AccessFrequencyScore { get; set; }

    /// <summary>
    /// 重要性评分
    /// </summary>
    public float ImportanceScore { get; set; }

    /// <summary>
    /// 上下文相关性评分
    /// </summary>
    public float ContextRelevanceScore { get; set; }

    /// <summary>
    /// 计算时间
    /// </summary>
    public DateTime CalculatedAt { get; set; }

    /// <summary>
    /// 权重配置
    /// </summary>
    public RelevanceWeights Weights { get; set; } = new();
}

/// <summary>
/// 综合评分服务
/// </summary>
public class ComprehensiveScoringService
{
    /// <summary>
    /// Supplies four of the five component scores; context relevance is the only one computed
    /// locally.
    /// </summary>
    private readonly IMemoryRelevanceScorer _relevanceScorer;
    /// <summary>
    /// The same weight instance is reused for every call and placed into each result by reference,
    /// not copied. Its nullable ContextRelevance weight falls back to 0.1 when unset.
    /// </summary>
    private readonly RelevanceWeights _weights;
    private readonly ILogger<ComprehensiveScoringService> _logger;

    /// <summary>
    /// 构造函数
    /// </summary>
    public ComprehensiveScoringService(
        IMemoryRelevanceScorer relevanceScorer,
        RelevanceWeights weights,
        ILogger<ComprehensiveScoringService> logger)
    {
        _relevanceScorer = relevanceScorer ?? throw new ArgumentNullException(nameof(relevanceScorer));
        _weights = weights ?? throw new ArgumentNullException(nameof(weights));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 计算综合评分
    /// </summary>
    public async Task<ComprehensiveScoreResult> CalculateComprehensiveScoreAsync(
        MemoryItem memory,
        string query,
        CancellationToken cancellationToken = default)
    {
        // A failure from any scorer call is logged with the memory id and rethrown with a bare
        // throw, so callers get the original exception and stack trace.
        try
        {
            _logger.LogDebug("开始计算综合评分: 记忆ID={MemoryId}, 查询={Query}",
                memory.Id, query);

            // 计算各种评分
            var relevance = await _relevanceScorer.CalculateRelevanceScoreAsync(memory, query, _weights, cancellationToken);
            // Only the semantic similarity of the full relevance result is used; the other
            // components come from their own scorer calls.
            var semanticScore = relevance.SemanticSimilarity;
            var timeDecayScore = await _relevanceScorer.CalculateTimeDecayScoreAsync(memory.CreatedAt, memory.LastAccessedAt, cancellationToken);
            var accessFrequencyScore = await _relevanceScorer.CalculateAccessFrequencyScoreAsync(memory.AccessCount, memory.CreatedAt, cancellationToken);
            var importanceScore = await _relevanceScorer.CalculateImportanceScoreAsync(memory.Importance, cancellationToken);
            // Never fails outward: a failure inside the context calculation yields a neutral 0.5
            // instead.
            var contextRelevanceScore = await CalculateContextRelevanceScoreAsync(memory, query, cancellationToken);

            // 计算加权综合评分
            var comprehensiveScore =
                (semanticScore * _weights.SemanticSimilarity) +
                (timeDecayScore * _weights.TimeDecay) +
                (accessFrequencyScore * _weights.AccessFrequency) +
                (importanceScore * _weights.Importance) +
                (contextRelevanceScore * (_weights.ContextRelevance ?? 0.1f));

            // The weighted sum is not divided by the total of the weights, so it is clamped to [0,
            // 1]. For example, weights 0.4, 0.2, 0.1, 0.2 with no context weight (0.1) and scores
            // 0.8, 0.5, 0.3, 0.6, 0.5 give 0.32 + 0.1 + 0.03 + 0.12 + 0.05 = 0.62. The component
            // fields keep their unclamped values.
            var result = new ComprehensiveScoreResult
            {
                MemoryId = memory.Id,
                Query = query,
                ComprehensiveScore = Math.Max(0.0f, Math.Min(1.0f, comprehensiveScore)),
                SemanticScore = semanticScore,
                TimeDecayScore = timeDecayScore,
                AccessFrequencyScore = accessFrequencyScore,
                ImportanceScore = importanceScore,
                ContextRelevanceScore = contextRelevanceScore,
                CalculatedAt = DateTime.UtcNow,
                Weights = _weights
            };

            _logger.LogDebug("综合评分计算完成: 记忆ID={MemoryId}, 综合评分={Score}",
                memory.Id, result.ComprehensiveScore);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "计算综合评分失败: 记忆ID={MemoryId}", memory.Id);
            throw;
        }
    }

    /// <summary>
    /// 批量计算综合评分
    /// </summary>
    public async Task<ComprehensiveScoreResult[]> CalculateComprehensiveScoresAsync(
        MemoryItem[] memories,
        string query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始批量计算综合评分: 记忆数量={Count}, 查询={Query}",
                memories.Length, query);

            // Select is lazy; Task.WhenAll enumerates it once and starts every calculation at
            // once. The results array is in the same order as the memories. If any calculation
            // fails, awaiting throws and no partial results are returned.
            var tasks = memories.Select(memory =>
                CalculateComprehensiveScoreAsync(memory, query, cancellationToken));

            var results = await Task.WhenAll(tasks);

            _logger.LogDebug("批量综合评分计算完成: 记忆数量={Count}", memories.Length);

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量计算综合评分失败");
            throw;
        }
    }

    #region 私有方法

    /// <summary>
    /// 计算上下文相关性评分
    /// </summary>
    private Task<float> CalculateContextRelevanceScoreAsync(
        MemoryItem memory,
        string query,
        CancellationToken cancellationToken)
    {
        // Any exception from the tag or metadata helpers is logged as a warning and turned into a
        // neutral 0.5, so one bad memory does not fail a batch.
        try
        {
            // 基于标签、元数据和会话信息计算上下文相关性
            var tagScore = CalculateTagRelevanceScore(memory.Tags, query);
            // Only metadata keys are matched against the query; the values are ignored.
            var metadataScore = CalculateMetadataRelevanceScore(memory.Metadata, query);
            // A null session id is passed on as an empty string.
            var sessionScore = CalculateSessionRelevanceScore(memory.SessionId ?? string.Empty, query);

            // 加权平均
            var contextScore = (tagScore * 0.4f) + (metadataScore * 0.3f) + (sessionScore * 0.3f);

            // The part weights 0.4, 0.3 and 0.3 add up to 1, so if each part is in [0, 1] the
            // result is too. A memory with no tags and no metadata scores 0.5 × 0.4 + 0.5 × 0.3 +
            // 0.5 × 0.3 = 0.5.
            return Task.FromResult(contextScore);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "计算上下文相关性评分失败: 记忆ID={MemoryId}", memory.Id);
            return Task.FromResult(0.5f); // 默认中等相关性
        }
    }

    /// <summary>
    /// 计算标签相关性评分
    /// </summary>
    private float CalculateTagRelevanceScore(string[] tags, string query)
    {
        // A memory with no tags gets a neutral 0.5 instead of 0, which also avoids dividing by
        // zero below.
        if (tags.Length == 0)
            return 0.5f;

        var queryLower = query.ToLowerInvariant();
        // A tag counts when its whole lowercased text appears anywhere in the lowercased query.
        // With tags "Docker" and "k8s" and the query "docker networking", one of two tags matches,
        // so the score is 0.5.
        var matchingTags = tags.Count(tag => queryLower.Contains(tag.ToLowerInvariant()));
        
        // The cast to float comes before the division, so 1 of 3 gives 0.333 rather than integer
        // 0.
        return (float)matchingTags / tags.Length;
    }

    /// <summary>
    /// 计算元数据相关性评分
    /// </summary>
    private float CalculateMetadataRelevanceScore(Dictionary<string, object> metadata, string query)
    {
        // Empty metadata gives the same neutral 0.5 as empty tags, and also avoids dividing by
        // zero.
        if (metadata.Count == 0)
            return 0.5f;

        var queryLower = query.ToLowerInvariant();
        var relevantKeys = metadata.Keys.Count(key => queryLower.Contains(key.ToLowerInvariant()));
        
        return (float)relevantKeys / metadata.Count;
    }

    /// <summary>
    /// 计算会话相关性评分
    /// </summary>
    private float CalculateSessionRelevanceScore(string sessionId, string query)
    {
        // 简单的会话相关性计算
        return 0.5f; // 默认中等相关性
    }

    #endregion
}
