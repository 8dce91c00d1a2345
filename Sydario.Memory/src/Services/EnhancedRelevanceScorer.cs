/*
 * Scores how relevant a stored memory is to a query text by combining five factor scores, each
 * held in [0, 1]: embedding cosine similarity, a time-decay score from creation and last-access
 * ages, an access-frequency score, a fixed mapping of the importance level, and a keyword-based
 * context match. The single-item method calls the factor calculators one after another, forms a
 * weighted sum, and adds a readable match reason. The batch method runs that single-item method
 * for every memory and sorts the results by score, highest first. The factor methods catch their
 * own exceptions, log them and fall back to 0 (0.5 for importance), so a failing factor lowers the
 * score without aborting it. The two top-level methods log failures and rethrow them.
 */
using Sydario.Memory.Configuration;
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Microsoft.Extensions.Options;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Services;

/// <summary>
/// 增强相关性评分器
/// 实现多因子的记忆相关性评分算法
/// </summary>
public class EnhancedRelevanceScorer : IMemoryRelevanceScorer
{
    /// <summary>
    /// Used only to embed the query text. The query is embedded again on every single-item call, so
    /// a batch of N memories embeds the same query N times.
    /// </summary>
    private readonly IMemoryEmbeddingGenerator _embeddingGenerator;
    private readonly IWslContainerdLogger _logger;
    private readonly MemorySystemOptions _options;

    public EnhancedRelevanceScorer(
        IMemoryEmbeddingGenerator embeddingGenerator,
        IWslContainerdLogger logger,
        IOptions<MemorySystemOptions> options)
    {
        _embeddingGenerator = embeddingGenerator ?? throw new ArgumentNullException(nameof(embeddingGenerator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// 计算单个记忆的相关性评分
    /// </summary>
    public async Task<MemoryRelevance> CalculateRelevanceScoreAsync(
        MemoryItem memory,
        string query,
        RelevanceWeights weights,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始计算增强相关性评分: {MemoryId}", memory.Id);

            // 验证权重
            if (!weights.IsValid())
            {
                // Normalize is called on the caller's own weights instance, and that same instance
                // is stored in the result below.
                weights.Normalize();
            }

            // 计算各个因子的评分
            var semanticSimilarity = await CalculateSemanticSimilarityAsync(memory.Embedding ?? Array.Empty<float>(), query, cancellationToken);
            var timeDecayScore = await CalculateTimeDecayScoreAsync(memory.CreatedAt, memory.LastAccessedAt, cancellationToken);
            var accessFrequencyScore = await CalculateAccessFrequencyScoreAsync(memory.AccessCount, memory.CreatedAt, cancellationToken);
            var importanceScore = await CalculateImportanceScoreAsync(memory.Importance, cancellationToken);
            var contextRelevanceScore = await CalculateContextRelevanceScoreAsync(memory, query, cancellationToken);

            // 计算综合评分
            var finalScore = (semanticSimilarity * weights.SemanticSimilarity) +
                           (timeDecayScore * weights.TimeDecay) +
                           (accessFrequencyScore * weights.AccessFrequency) +
                           (importanceScore * weights.Importance) +
                           (contextRelevanceScore * weights.ContextRelevance.GetValueOrDefault(0.1f));

            // 标准化到[0, 1]范围
            finalScore = Math.Max(0.0f, Math.Min(1.0f, finalScore));

            // The weighted sum above uses 0.1 for ContextRelevance when that weight is null, then
            // clamps to [0, 1]. For example, with weights 0.4/0.2/0.2/0.2 plus the 0.1 default, a
            // memory scoring 1.0 on every factor sums to 1.1 and is clamped to 1.0. The context
            // score is used in the sum and the match reason, but it is not stored as its own
            // field.
            var relevance = new MemoryRelevance
            {
                MemoryId = memory.Id,
                Query = query,
                RelevanceScore = finalScore,
                SemanticSimilarity = semanticSimilarity,
                TimeDecayScore = timeDecayScore,
                AccessFrequencyScore = accessFrequencyScore,
                ImportanceScore = importanceScore,
                Weights = weights,
                MatchReason = GenerateMatchReason(semanticSimilarity, timeDecayScore, accessFrequencyScore, importanceScore, contextRelevanceScore),
                CalculatedAt = DateTime.UtcNow
            };

            _logger.LogDebug("增强相关性评分计算完成: {MemoryId}, 综合评分: {Score}", memory.Id, finalScore);
            return relevance;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "增强相关性评分计算失败: {MemoryId}", memory.Id);
            throw;
        }
    }

    /// <summary>
    /// 批量计算记忆相关性评分
    /// </summary>
    public async Task<MemoryRelevance[]> CalculateRelevanceScoresAsync(
        MemoryItem[] memories,
        string query,
        RelevanceWeights weights,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null or empty array is logged as count 0 and yields an empty result, not an
            // exception.
            _logger.LogDebug("开始批量计算增强相关性评分，记忆数量: {Count}", memories?.Length ?? 0);

            if (memories == null || memories.Length == 0)
            {
                return Array.Empty<MemoryRelevance>();
            }

            // Each task writes only its own index, so no slot is shared between tasks.
            var relevances = new MemoryRelevance[memories.Length];
            
            // 并行计算每个记忆的相关性评分
            var tasks = memories.Select(async (memory, index) =>
            {
                relevances[index] = await CalculateRelevanceScoreAsync(memory, query, weights, cancellationToken);
            });

            // WhenAll enumerates the lazy Select and so starts each lambda. Calls overlap only
            // where an await does not complete synchronously, such as the embedding call. If any
            // item throws, the awaited exception reaches the catch below and the sort is skipped.
            // After this, the array is sorted in descending order of RelevanceScore.
            await Task.WhenAll(tasks);

            // 按评分从高到低排序
            Array.Sort(relevances, (a, b) => b.RelevanceScore.CompareTo(a.RelevanceScore));

            _logger.LogInformation("批量增强相关性评分计算完成，数量: {Count}", relevances.Length);
            return relevances;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量增强相关性评分计算失败");
            throw;
        }
    }

    /// <summary>
    /// 计算语义相似性
    /// </summary>
    public async Task<float> CalculateSemanticSimilarityAsync(
        float[] memoryEmbedding,
        string query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null memory embedding throws inside this try, so the catch below turns it into 0.
            // A blank query returns 0 before the generator is called.
            if (memoryEmbedding.Length == 0 || string.IsNullOrWhiteSpace(query))
            {
                return 0.0f;
            }

            // 生成查询的嵌入向量
            var queryEmbedding = await _embeddingGenerator.GenerateEmbeddingAsync(query, cancellationToken);
            
            // Failures from the embedding generator surface here and are logged and mapped to 0 by
            // this method's catch.
            return await CalculateSemanticSimilarityAsync(memoryEmbedding, queryEmbedding, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "语义相似性计算失败（基于查询文本）");
            return 0.0f;
        }
    }

    /// <summary>
    /// 计算语义相似性（基于嵌入向量）
    /// </summary>
    public Task<float> CalculateSemanticSimilarityAsync(
        float[] memoryEmbedding,
        float[] queryEmbedding,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null query embedding also throws inside the try and ends as 0.
            if (memoryEmbedding.Length == 0 || queryEmbedding.Length == 0)
            {
                return Task.FromResult(0.0f);
            }

            // 验证向量维度
            if (memoryEmbedding.Length != queryEmbedding.Length)
            {
                // Vectors of different lengths cannot be compared, so the result is 0 and a
                // warning is logged.
                _logger.LogWarning("嵌入向量维度不匹配: {MemoryDim} vs {QueryDim}", 
                    memoryEmbedding.Length, queryEmbedding.Length);
                return Task.FromResult(0.0f);
            }

            // 计算余弦相似性
            var cosineSimilarity = CalculateCosineSimilarity(memoryEmbedding, queryEmbedding);
            
            // 转换为[0, 1]范围
            var similarity = Math.Max(0.0f, Math.Min(1.0f, cosineSimilarity));
            
            // The clamp above maps negative cosine values to 0, so an embedding pointing the
            // opposite way scores the same as an unrelated one. For example, -0.3 becomes 0.
            return Task.FromResult(similarity);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "语义相似性计算失败");
            return Task.FromResult(0.0f);
        }
    }

    /// <summary>
    /// 计算时间衰减评分
    /// </summary>
    public Task<float> CalculateTimeDecayScoreAsync(
        DateTime createdAt,
        DateTime lastAccessedAt,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A date in the future gives a negative age. That age falls at or below the first
            // threshold and gets the full value 1.0.
            var now = DateTime.UtcNow;
            var daysSinceCreation = (now - createdAt).TotalDays;
            var daysSinceLastAccess = (now - lastAccessedAt).TotalDays;

            // 使用分段衰减函数：创建时间越久，衰减越大；但最近访问会缓解衰减
            var creationDecay = CalculateSegmentedDecay(daysSinceCreation, new[] { 1.0, 7.0, 30.0, 90.0, 365.0 }, 
                                                      new[] { 1.0, 0.8, 0.6, 0.4, 0.2 });

            // Access age has finer early thresholds (0.1 day) than creation age, and it never
            // falls below 0.5.
            var accessDecay = CalculateSegmentedDecay(daysSinceLastAccess, new[] { 0.1, 1.0, 7.0, 30.0 }, 
                                                    new[] { 1.0, 0.9, 0.7, 0.5 });

            // 综合衰减评分（访问因子权重更高，因为最近访问表示更高的相关性）
            // 增加1天内访问的权重
            var accessWeight = daysSinceLastAccess < 1.0 ? 0.8 : 0.6; // 1天内访问权重更高
            // Worked example: created 10 days ago and accessed 0.5 days ago. The creation decay
            // interpolates between 7 and 30 days to about 0.774. The access decay interpolates
            // between 0.1 and 1.0 days to about 0.956. Since the access is under one day, its
            // weight is 0.8, so the score is 0.774×0.2 + 0.956×0.8 ≈ 0.919.
            var creationWeight = 1.0 - accessWeight;
            var timeDecayScore = (float)(creationDecay * creationWeight + accessDecay * accessWeight);
            
            // 标准化到[0, 1]范围
            var score = Math.Max(0.0f, Math.Min(1.0f, timeDecayScore));
            
            return Task.FromResult(score);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "时间衰减评分计算失败");
            return Task.FromResult(0.0f);
        }
    }

    /// <summary>
    /// 计算分段衰减值
    /// </summary>
    private double CalculateSegmentedDecay(double days, double[] thresholds, double[] values)
    {
        // This expects ascending thresholds and a values array of the same length. Ages at or
        // below the first threshold return the first value. Ages past the last threshold return
        // the last value. Ages in between are interpolated linearly, so 10 days between 7 (0.8)
        // and 30 (0.6) gives 0.8 − 0.2×3/23 ≈ 0.774.
        if (days <= thresholds[0])
            return values[0];
        
        for (int i = 1; i < thresholds.Length; i++)
        {
            if (days <= thresholds[i])
            {
                // 线性插值
                var factor = (days - thresholds[i - 1]) / (thresholds[i] - thresholds[i - 1]);
                return values[i - 1] + (values[i] - values[i - 1]) * factor;
            }
        }
        
        return values[values.Length - 1];
    }

    /// <summary>
    /// 计算访问频率评分
    /// </summary>
    public Task<float> CalculateAccessFrequencyScoreAsync(
        int accessCount,
        DateTime createdAt,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var now = DateTime.UtcNow;
            var daysSinceCreation = (now - createdAt).TotalDays;
            
            // 避免除零，设置最小天数为0.1天
            daysSinceCreation = Math.Max(0.1, daysSinceCreation);
            
            // 计算每日平均访问频率
            var averageDailyAccess = accessCount / daysSinceCreation;
            
            // 使用改进的频率评分算法，兼顾短期和长期访问模式
            var frequencyScore = CalculateFrequencyScore(averageDailyAccess, accessCount, daysSinceCreation);
            
            // 标准化到[0, 1]范围
            var score = Math.Max(0.0f, Math.Min(1.0f, frequencyScore));
            
            return Task.FromResult(score);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "访问频率评分计算失败");
            return Task.FromResult(0.0f);
        }
    }

    /// <summary>
    /// 计算频率评分（综合考虑短期和长期访问）
    /// </summary>
    private float CalculateFrequencyScore(double averageDailyAccess, int totalAccess, double daysSinceCreation)
    {
        // 基础评分：每日平均访问
        var dailyScore = (float)Math.Sqrt(averageDailyAccess) / 3.0f;
        
        // 总访问量加成（越多越好）
        var totalAccessBonus = Math.Min(0.2f, (float)Math.Log(1 + totalAccess) / 10.0f);
        
        // 时间因子：不要轻易将新记忆评分降到0.0
        var timeFactor = daysSinceCreation < 1.0 ? 0.1f : 0.0f;
        
        // 活跃度因子：有访问的记忆给予额外加成
        var activityBonus = averageDailyAccess > 1.0 ? 0.1f : 0.0f;
        
        // Example: 5 accesses over 10 days gives an average of 0.5 per day. That yields √0.5/3 ≈
        // 0.236 plus ln(6)/10 ≈ 0.179 (the cap is 0.2) plus 0 plus 0, about 0.415 in total. A
        // memory half a day old with no accesses scores only the 0.1 time factor. The daily part
        // alone reaches 1.0 at 9 accesses per day, and the caller clamps the total to 1.
        return dailyScore + totalAccessBonus + timeFactor + activityBonus;
    }

    /// <summary>
    /// 计算重要性评分
    /// </summary>
    public Task<float> CalculateImportanceScoreAsync(
        MemoryImportance importance,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // 根据重要性等级映射到预定义的评分
            var score = importance switch
            {
                MemoryImportance.Low => 0.25f,
                MemoryImportance.Medium => 0.5f,
                MemoryImportance.High => 0.75f,
                MemoryImportance.Critical => 1.0f,
                _ => 0.5f
            };

            // Enum values outside the four named levels score as Medium (0.5).
            return Task.FromResult(score);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重要性评分计算失败");
            return Task.FromResult(0.5f); // 默认返回中等评分
        }
    }

    /// <summary>
    /// 计算上下文相关性评分
    /// </summary>
    private Task<float> CalculateContextRelevanceScoreAsync(
        MemoryItem memory,
        string query,
        CancellationToken cancellationToken = default)
    {
        // The three parts have equal weight. Every type match scores at least 0.5, so a memory
        // with no tag or metadata match still gets about 0.167. A null query throws inside the try
        // and yields 0.
        try
        {
            // 分析查询与记忆类型的相关性
            var typeRelevance = CalculateTypeRelevance(memory.Type, query);
            
            // 分析标签匹配度
            var tagRelevance = CalculateTagRelevance(memory.Tags, query);
            
            // 分析元数据匹配度
            var metadataRelevance = CalculateMetadataRelevance(memory.Metadata, query);
            
            // 综合上下文相关性
            var contextRelevance = (typeRelevance + tagRelevance + metadataRelevance) / 3.0f;
            
            // 标准化到[0, 1]范围
            var score = Math.Max(0.0f, Math.Min(1.0f, contextRelevance));
            
            return Task.FromResult(score);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "上下文相关性评分计算失败");
            return Task.FromResult(0.0f);
        }
    }

    /// <summary>
    /// 计算余弦相似性
    /// </summary>
    private float CalculateCosineSimilarity(float[] vector1, float[] vector2)
    {
        // Sums are accumulated in float. The length check repeats the caller's check, so this
        // method also works when called directly.
        if (vector1.Length != vector2.Length)
        {
            return 0.0f;
        }

        var dotProduct = 0.0f;
        var norm1 = 0.0f;
        var norm2 = 0.0f;

        for (var i = 0; i < vector1.Length; i++)
        {
            dotProduct += vector1[i] * vector2[i];
            norm1 += vector1[i] * vector1[i];
            norm2 += vector2[i] * vector2[i];
        }

        // A zero vector has no direction, and returning 0 here avoids dividing by zero.
        if (norm1 == 0.0f || norm2 == 0.0f)
        {
            return 0.0f;
        }

        return dotProduct / (float)(Math.Sqrt(norm1) * Math.Sqrt(norm2));
    }

    /// <summary>
    /// 计算类型相关性
    /// </summary>
    private float CalculateTypeRelevance(MemoryType memoryType, string query)
    {
        // 基于查询内容和记忆类型的匹配度
        var queryLower = query.ToLowerInvariant();
        
        // This is a plain substring test on the query. A keyword hit for the memory's own type
        // gives 0.9, and anything else gives 0.5. The keywords are fixed Chinese terms, on which
        // lowercasing has no effect.
        return memoryType switch
        {
            MemoryType.ShortTerm => queryLower.Contains("最近") || queryLower.Contains("刚才") ? 0.9f : 0.5f,
            MemoryType.LongTerm => queryLower.Contains("长期") || queryLower.Contains("重要") ? 0.9f : 0.5f,
            MemoryType.Episodic => queryLower.Contains("事件") || queryLower.Contains("经历") ? 0.9f : 0.5f,
            MemoryType.Semantic => queryLower.Contains("知识") || queryLower.Contains("概念") ? 0.9f : 0.5f,
            MemoryType.Procedural => queryLower.Contains("步骤") || queryLower.Contains("方法") ? 0.9f : 0.5f,
            _ => 0.5f
        };
    }

    /// <summary>
    /// 计算标签相关性
    /// </summary>
    private float CalculateTagRelevance(string[] tags, string query)
    {
        if (tags == null || tags.Length == 0)
        {
            return 0.0f;
        }

        var queryLower = query.ToLowerInvariant();
        // A tag counts when the query contains it as a substring, not the reverse. For example, 2
        // matching tags out of 4 give 0.5. An empty tag matches any query, and a null tag throws,
        // which makes the whole context score 0.
        var matchingTags = tags.Count(tag => queryLower.Contains(tag.ToLowerInvariant()));
        
        return (float)matchingTags / tags.Length;
    }

    /// <summary>
    /// 计算元数据相关性
    /// </summary>
    private float CalculateMetadataRelevance(Dictionary<string, object>? metadata, string query)
    {
        if (metadata == null || metadata.Count == 0)
        {
            return 0.0f;
        }

        var queryLower = query.ToLowerInvariant();
        // Only the keys are compared with the query; the metadata values are ignored.
        var matchingKeys = metadata.Keys.Count(key => queryLower.Contains(key.ToLowerInvariant()));
        
        return (float)matchingKeys / metadata.Count;
    }

    /// <summary>
    /// 生成匹配原因
    /// </summary>
    private string GenerateMatchReason(
        float semanticSimilarity,
        float timeDecayScore,
        float accessFrequencyScore,
        float importanceScore,
        float contextRelevanceScore)
    {
        // Each factor adds at most one phrase, and the phrases are joined with "、". With the
        // importance mapping, only Critical (1.0) passes 0.8. High (0.75) gets the medium phrase,
        // and Medium (0.5) adds nothing because the test is strict. When no factor clears its
        // threshold, the fallback text is returned.
        var reasons = new List<string>();

        if (semanticSimilarity > 0.7f)
            reasons.Add("语义高度相关");
        else if (semanticSimilarity > 0.5f)
            reasons.Add("语义相关");

        if (timeDecayScore > 0.8f)
            reasons.Add("时间新鲜");
        else if (timeDecayScore > 0.5f)
            reasons.Add("时间较新");

        if (accessFrequencyScore > 0.7f)
            reasons.Add("访问频繁");
        else if (accessFrequencyScore > 0.5f)
            reasons.Add("访问较多");

        if (importanceScore > 0.8f)
            reasons.Add("重要性高");
        else if (importanceScore > 0.5f)
            reasons.Add("重要性中等");

        if (contextRelevanceScore > 0.7f)
            reasons.Add("上下文匹配");

        return reasons.Count > 0 ? string.Join("、", reasons) : "基础匹配";
    }
}
