/*
 * Scores a memory item against a query as a weighted sum of four sub-scores, each kept in the
 * range 0 to 1: embedding cosine similarity, exponential time decay, log-smoothed access rate and
 * an importance tier. The single-item method awaits the four sub-score methods one after another,
 * builds a MemoryRelevance with the parts, the weights and a reason text, and logs and rethrows on
 * failure. The batch method runs the single-item method concurrently for every item and sorts the
 * results by score, highest first. Every sub-score method catches its own errors and returns a
 * neutral value instead of throwing.
 */
using Sydario.Memory.Models;
using Microsoft.Extensions.Logging;

namespace Sydario.Memory.Integration;

/// <summary>
/// 默认记忆相关性评分器
/// </summary>
public class DefaultMemoryRelevanceScorer : IMemoryRelevanceScorer
{
    private readonly ILogger<DefaultMemoryRelevanceScorer> _logger;

    public DefaultMemoryRelevanceScorer(ILogger<DefaultMemoryRelevanceScorer> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 计算记忆相关性评分
    /// </summary>
    public async Task<MemoryRelevance> CalculateRelevanceScoreAsync(
        MemoryItem memory,
        string query,
        RelevanceWeights weights,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始计算记忆相关性评分: {0}", memory.Id);

            // 验证权重
            if (!weights.IsValid())
            {
                // Weights that fail IsValid are normalized on the object passed in before any of
                // them is used.
                weights.Normalize();
            }

            // 计算各个维度的评分
            var semanticSimilarity = await CalculateSemanticSimilarityAsync(
                memory.Embedding ?? Array.Empty<float>(),
                Array.Empty<float>(),
                cancellationToken);

            // Each sub-score below is already clamped or mapped into [0, 1], so the combined score
            // is a plain weighted sum of bounded values.
            var timeDecayScore = await CalculateTimeDecayScoreAsync(
                memory.CreatedAt,
                memory.LastAccessedAt,
                cancellationToken);

            var accessFrequencyScore = await CalculateAccessFrequencyScoreAsync(
                memory.AccessCount,
                memory.CreatedAt,
                cancellationToken);

            var importanceScore = await CalculateImportanceScoreAsync(
                memory.Importance,
                cancellationToken);

            // 计算加权综合评分
            var relevanceScore = 
                semanticSimilarity * weights.SemanticSimilarity +
                timeDecayScore * weights.TimeDecay +
                accessFrequencyScore * weights.AccessFrequency +
                importanceScore * weights.Importance;

            var result = new MemoryRelevance
            {
                MemoryId = memory.Id,
                Query = query,
                RelevanceScore = relevanceScore,
                SemanticSimilarity = semanticSimilarity,
                TimeDecayScore = timeDecayScore,
                AccessFrequencyScore = accessFrequencyScore,
                ImportanceScore = importanceScore,
                Weights = weights,
                MatchReason = GenerateMatchReason(semanticSimilarity, timeDecayScore, accessFrequencyScore, importanceScore),
                CalculatedAt = DateTime.UtcNow
            };

            _logger.LogDebug("记忆相关性评分计算完成: {0}, 综合评分: {1}", memory.Id, relevanceScore);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆相关性评分计算失败: {0}", memory.Id);
            // Logs and then rethrows the same exception, so callers still see the original
            // failure.
            throw;
        }
    }

    /// <summary>
    /// 批量计算相关性评分
    /// </summary>
    public async Task<MemoryRelevance[]> CalculateRelevanceScoresAsync(
        MemoryItem[] memories,
        string query,
        RelevanceWeights weights,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始批量计算相关性评分，记忆数量: {0}", memories?.Length ?? 0);

            // A null or empty input returns an empty array without starting any work.
            if (memories == null || memories.Length == 0)
            {
                return Array.Empty<MemoryRelevance>();
            }

            var relevances = new MemoryRelevance[memories.Length];

            // 并行计算每个记忆的相关性评分
            var tasks = memories.Select(async (memory, index) =>
            {
                // Each task writes only to its own index slot, so the shared array needs no
                // locking. All tasks start when WhenAll enumerates the sequence.
                relevances[index] = await CalculateRelevanceScoreAsync(memory, query, weights, cancellationToken);
            });

            // If any item throws, WhenAll faults and the batch method rethrows, so no partial
            // array is returned. After every task completes, the array is sorted in descending
            // RelevanceScore order, so index 0 holds the best match.
            await Task.WhenAll(tasks);

            // 按相关性评分排序
            Array.Sort(relevances, (a, b) => b.RelevanceScore.CompareTo(a.RelevanceScore));

            _logger.LogInformation("批量相关性评分计算完成，数量: {0}", relevances.Length);
            return relevances;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量相关性评分计算失败");
            throw;
        }
    }

    /// <summary>
    /// 计算语义相似性
    /// </summary>
    public async Task<float> CalculateSemanticSimilarityAsync(
        float[] memoryEmbedding,
        float[] queryEmbedding,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // With a cancelled token, Task.Delay throws, and the catch below turns that into 0.
            // The other sub-score methods follow the same pattern with their own neutral values.
            await Task.Delay(1, cancellationToken);

            // An empty vector on either side scores 0 without any computation.
            if (memoryEmbedding.Length == 0 || queryEmbedding.Length == 0)
            {
                return 0.0f;
            }

            // Vectors of different lengths cannot be compared element by element, so the method
            // logs a warning and scores 0.
            if (memoryEmbedding.Length != queryEmbedding.Length)
            {
                _logger.LogWarning("嵌入向量维度不匹配: {0} vs {1}", 
                    memoryEmbedding.Length, queryEmbedding.Length);
                return 0.0f;
            }

            // 计算余弦相似度
            float dotProduct = 0;
            float normA = 0;
            float normB = 0;

            // A single pass accumulates the dot product and both squared norms.
            for (int i = 0; i < memoryEmbedding.Length; i++)
            {
                dotProduct += memoryEmbedding[i] * queryEmbedding[i];
                normA += memoryEmbedding[i] * memoryEmbedding[i];
                normB += queryEmbedding[i] * queryEmbedding[i];
            }

            // A zero-length vector would make the cosine division undefined, so it scores 0.
            if (normA == 0 || normB == 0)
            {
                return 0.0f;
            }

            // Example: [1, 0] against [1, 1] gives 1 / (1 × 1.414) ≈ 0.707. A negative cosine,
            // meaning opposite directions, is clamped to 0 on the return line.
            var similarity = dotProduct / (Math.Sqrt(normA) * Math.Sqrt(normB));
            
            // 归一化到 0-1 范围
            return Math.Max(0.0f, Math.Min(1.0f, (float)similarity));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "语义相似性计算失败");
            return 0.0f;
        }
    }

    /// <summary>
    /// 计算时间衰减评分
    /// </summary>
    public async Task<float> CalculateTimeDecayScoreAsync(
        DateTime createdAt,
        DateTime lastAccessedAt,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await Task.Delay(1, cancellationToken);

            var now = DateTime.UtcNow;
            // Ages are measured in days from UTC now. A timestamp in the future gives a negative
            // age.
            var ageInDays = (now - createdAt).TotalDays;
            var lastAccessInDays = (now - lastAccessedAt).TotalDays;

            // 使用指数衰减模型
            // 创建时间衰减：时间常数30天
            var creationDecay = Math.Exp(-ageInDays / 30.0);
            
            // 访问时间衰减：时间常数7天
            var accessDecay = Math.Exp(-lastAccessInDays / 7.0);

            // 综合衰减评分（访问时间权重更高）
            var timeDecayScore = (float)(creationDecay * 0.3 + accessDecay * 0.7);

            // Example: created 30 days ago and accessed just now gives 0.3 × e^-1 + 0.7 × 1 ≈
            // 0.81. Last accessed 7 days ago instead lowers the access part to 0.7 × 0.368 ≈ 0.26.
            // Negative ages push the exponentials above 1, and this clamp caps the score at 1.
            return Math.Max(0.0f, Math.Min(1.0f, timeDecayScore));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "时间衰减评分计算失败");
            return 0.0f;
        }
    }

    /// <summary>
    /// 计算访问频率评分
    /// </summary>
    public async Task<float> CalculateAccessFrequencyScoreAsync(
        int accessCount,
        DateTime createdAt,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await Task.Delay(1, cancellationToken);

            var ageInDays = (DateTime.UtcNow - createdAt).TotalDays;
            // Ages under one day divide by 1, so the rate equals the raw count. Example: 30
            // accesses over 10 days gives 3 per day, and ln(4) / 5 ≈ 0.28. The score reaches the
            // cap of 1 only at about 147 accesses per day, where ln(1 + rate) = 5.
            var averageAccessPerDay = accessCount / Math.Max(1, ageInDays);

            // 使用对数函数来平滑访问频率评分
            var accessFrequencyScore = (float)Math.Log(1 + averageAccessPerDay) / 5f;

            return Math.Max(0.0f, Math.Min(1.0f, accessFrequencyScore));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "访问频率评分计算失败");
            return 0.0f;
        }
    }

    /// <summary>
    /// 计算重要性评分
    /// </summary>
    public async Task<float> CalculateImportanceScoreAsync(
        MemoryImportance importance,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await Task.Delay(1, cancellationToken);

            // The four tiers map to evenly spaced values, and any other enum value is treated as
            // Medium, 0.5.
            var importanceScore = importance switch
            {
                MemoryImportance.Low => 0.25f,
                MemoryImportance.Medium => 0.5f,
                MemoryImportance.High => 0.75f,
                MemoryImportance.Critical => 1.0f,
                _ => 0.5f
            };

            return importanceScore;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重要性评分计算失败");
            return 0.5f; // 默认中等重要性
        }
    }

    /// <summary>
    /// 生成匹配原因
    /// </summary>
    private string GenerateMatchReason(
        float semanticSimilarity,
        float timeDecayScore,
        float accessFrequencyScore,
        float importanceScore)
    {
        // Each dimension adds at most one label, and every threshold is strictly greater than, so
        // a score of exactly 0.5 adds nothing.
        var reasons = new List<string>();

        if (semanticSimilarity > 0.7f)
        {
            reasons.Add("语义高度相关");
        }
        else if (semanticSimilarity > 0.5f)
        {
            reasons.Add("语义相关");
        }

        // Under the decay formula, a score above 0.8 needs a very recent access, as in the 30-day
        // creation example above, which gives about 0.81.
        if (timeDecayScore > 0.8f)
        {
            reasons.Add("时间新鲜");
        }
        else if (timeDecayScore > 0.5f)
        {
            reasons.Add("时间较新");
        }

        if (accessFrequencyScore > 0.7f)
        {
            reasons.Add("访问频繁");
        }
        else if (accessFrequencyScore > 0.5f)
        {
            reasons.Add("访问较多");
        }

        // With the fixed importance values, only Critical (1.0) passes 0.8. High (0.75) falls in
        // the second tier, and Medium and Low add no label.
        if (importanceScore > 0.8f)
        {
            reasons.Add("重要性高");
        }
        else if (importanceScore > 0.5f)
        {
            reasons.Add("重要性中等");
        }

        // Labels are joined with the Chinese enumeration comma. If no threshold is met, the
        // default label is returned.
        return reasons.Count > 0 ? string.Join("、", reasons) : "基础匹配";
    }
}
