/*
 * Scores how relevant a stored memory item is to a query text by blending four component scores
 * with caller-supplied weights and clamping the total to 0–1. The components are embedding cosine
 * similarity, recency decay, access count and importance level. Both public entry points embed the
 * query once and hand that vector to a private helper. The helper resolves the memory's vector and
 * calls the public component calculators. The batch path shares that one query vector across
 * per-item tasks, and failures are logged and reported as zero-score results instead of being
 * rethrown.
 */
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Sydario.Memory.Storage;
using Sydario.Memory.Cache;
using Microsoft.Extensions.Logging;

namespace Sydario.Memory.Services;

/// <summary>
/// 记忆相关性评分服务实现
/// </summary>
public class RelevanceScoringService : IMemoryRelevanceScorer
{
    /// <summary>
    /// Second source for a memory's vector, read only when the item's own Embedding is null.
    /// </summary>
    private readonly IMemoryVectorStorage _vectorStorage;
    /// <summary>
    /// Turns the query text into the vector that each memory is compared against.
    /// </summary>
    private readonly IMemoryEmbeddingGenerator _embeddingGenerator;
    private readonly IMemoryCache _cache;
    private readonly ILogger<RelevanceScoringService> _logger;

    /// <summary>
    /// 构造函数
    /// </summary>
    public RelevanceScoringService(
        IMemoryVectorStorage vectorStorage,
        IMemoryEmbeddingGenerator embeddingGenerator,
        IMemoryCache cache,
        ILogger<RelevanceScoringService> logger)
    {
        // Each dependency is checked here, so a missing one fails when the service is built rather
        // than at the first scoring call.
        _vectorStorage = vectorStorage ?? throw new ArgumentNullException(nameof(vectorStorage));
        _embeddingGenerator = embeddingGenerator ?? throw new ArgumentNullException(nameof(embeddingGenerator));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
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
        // A failure from embedding the query or from scoring the item is logged, and the caller
        // gets a zero-score result.
        try
        {
            _logger.LogDebug("开始计算记忆相关性评分: 记忆ID={MemoryId}, 查询={Query}", memory.Id, query);

            // 获取查询的嵌入向量
            var queryEmbedding = await _embeddingGenerator.GenerateEmbeddingAsync(query, cancellationToken);

            // 计算相关性评分
            var relevance = await CalculateRelevanceScoreWithEmbeddingAsync(
                memory,
                query,
                queryEmbedding,
                weights,
                cancellationToken);

            return relevance;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "计算记忆相关性评分失败: 记忆ID={MemoryId}", memory.Id);
            
            // Only the identity, query, weights and timestamp are set; the component score fields
            // keep their defaults.
            return new MemoryRelevance
            {
                MemoryId = memory.Id,
                Query = query,
                RelevanceScore = 0,
                Weights = weights,
                CalculatedAt = DateTime.UtcNow
            };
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
            _logger.LogDebug("开始批量计算记忆相关性评分: 记忆数量={Count}, 查询={Query}", memories.Length, query);

            // 获取查询的嵌入向量
            var queryEmbedding = await _embeddingGenerator.GenerateEmbeddingAsync(query, cancellationToken);

            // 并行计算所有记忆的相关性评分
            var tasks = memories.Select(async memory =>
            {
                // Each task catches its own failure, so one bad memory yields a zero entry instead
                // of faulting Task.WhenAll for the whole batch.
                try
                {
                    return await CalculateRelevanceScoreWithEmbeddingAsync(
                        memory,
                        query,
                        queryEmbedding,
                        weights,
                        cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "计算单个记忆相关性评分失败: 记忆ID={MemoryId}", memory.Id);
                    return new MemoryRelevance
                    {
                        MemoryId = memory.Id,
                        Query = query,
                        RelevanceScore = 0,
                        Weights = weights,
                        CalculatedAt = DateTime.UtcNow
                    };
                }
            });

            // The lazy Select starts every task when WhenAll enumerates it, so their awaits
            // overlap; the result array keeps input order, with element i scoring memories[i].
            var relevances = await Task.WhenAll(tasks);

            _logger.LogDebug("批量记忆相关性评分计算完成: 记忆数量={Count}", memories.Length);

            return relevances;
        }
        catch (Exception ex)
        {
            // If the shared step fails, such as embedding the query, the array keeps the input
            // length and every element gets a zero score.
            _logger.LogError(ex, "批量计算记忆相关性评分失败");
            
            // 返回零分评分数组
            return memories.Select(memory => new MemoryRelevance
            {
                MemoryId = memory.Id,
                Query = query,
                RelevanceScore = 0,
                Weights = weights,
                CalculatedAt = DateTime.UtcNow
            }).ToArray();
        }
    }

    /// <summary>
    /// 使用嵌入向量计算相关性评分
    /// </summary>
    private async Task<MemoryRelevance> CalculateRelevanceScoreWithEmbeddingAsync(
        MemoryItem memory,
        string query,
        float[] queryEmbedding,
        RelevanceWeights weights,
        CancellationToken cancellationToken)
    {
        // 获取记忆的嵌入向量
        var memoryEmbedding = memory.Embedding ?? 
            await _vectorStorage.GetVectorAsync(memory.Id, cancellationToken);

        // 计算语义相似性
        var semanticSimilarity = memoryEmbedding != null && queryEmbedding != null
            ? await CalculateSemanticSimilarityAsync(memoryEmbedding, queryEmbedding, cancellationToken)
            : 0;

        // 计算时间衰减评分
        var timeDecayScore = await CalculateTimeDecayScoreAsync(memory.CreatedAt, memory.LastAccessedAt, cancellationToken);

        // 计算访问频率评分
        var accessFrequencyScore = await CalculateAccessFrequencyScoreAsync(memory.AccessCount, memory.CreatedAt, cancellationToken);

        // 计算重要性评分
        var importanceScore = await CalculateImportanceScoreAsync(memory.Importance, cancellationToken);

        // 计算加权总评分
        var weightedScore = 
            semanticSimilarity * weights.SemanticSimilarity +
            timeDecayScore * weights.TimeDecay +
            accessFrequencyScore * weights.AccessFrequency +
            importanceScore * weights.Importance;

        // The total comes from the four components above. The item's own Embedding is preferred,
        // vector storage is read only when it is null, and a missing vector on either side gives
        // zero similarity. Only the total is clamped, and the component fields keep their raw
        // values. Example with weights 0.4/0.2/0.2/0.2 and components 0.9, 0.368, 0.069, 0.8: 0.36
        // + 0.074 + 0.014 + 0.16 ≈ 0.607. A negative cosine, or weights summing above 1, is cut
        // back into range by the clamp.
        var relevance = new MemoryRelevance
        {
            MemoryId = memory.Id,
            Query = query,
            RelevanceScore = Math.Max(0, Math.Min(1, weightedScore)), // 限制在0-1范围内
            SemanticSimilarity = semanticSimilarity,
            TimeDecayScore = timeDecayScore,
            AccessFrequencyScore = accessFrequencyScore,
            ImportanceScore = importanceScore,
            Weights = weights,
            CalculatedAt = DateTime.UtcNow
        };

        _logger.LogDebug("记忆相关性评分计算完成: 记忆ID={MemoryId}, 评分={Score}", memory.Id, relevance.RelevanceScore);

        return relevance;
    }

    /// <summary>
    /// 计算语义相似性
    /// </summary>
    public async Task<float> CalculateSemanticSimilarityAsync(
        float[] memoryEmbedding,
        float[] queryEmbedding,
        CancellationToken cancellationToken = default)
    {
        // The cosine is computed synchronously and wrapped in a completed task. It ranges from -1
        // to 1, and is 0 for a length mismatch or a zero vector.
        return await Task.FromResult(VectorSimilarityCalculator.CalculateCosineSimilarity(memoryEmbedding, queryEmbedding));
    }

    /// <summary>
    /// 计算时间衰减评分
    /// </summary>
    public async Task<float> CalculateTimeDecayScoreAsync(
        DateTime createdAt,
        DateTime lastAccessedAt,
        CancellationToken cancellationToken = default)
    {
        // Age is measured in days against UtcNow. Example: created 30 days ago and last accessed 7
        // days ago gives e^-1 ≈ 0.368 for both parts, so 0.6·0.368 + 0.4·0.368 ≈ 0.368. An item
        // created and read just now scores 1.
        var now = DateTime.UtcNow;
        var timeSinceCreation = (now - createdAt).TotalDays;
        var timeSinceLastAccess = (now - lastAccessedAt).TotalDays;
        
        // 基于创建时间的衰减（30天衰减常数）
        var creationDecay = (float)Math.Exp(-timeSinceCreation / 30);
        
        // 基于最后访问时间的衰减（7天衰减常数）
        var accessDecay = (float)Math.Exp(-timeSinceLastAccess / 7);
        
        // 组合衰减评分
        var decayScore = (creationDecay * 0.6f) + (accessDecay * 0.4f);
        
        // For past timestamps the result stays in (0, 1], because the 0.6 and 0.4 weights sum to
        // 1; timestamps later than now push it above 1.
        return await Task.FromResult(decayScore);
    }

    /// <summary>
    /// 计算访问频率评分
    /// </summary>
    public async Task<float> CalculateAccessFrequencyScoreAsync(
        int accessCount,
        DateTime createdAt,
        CancellationToken cancellationToken = default)
    {
        // Zero accesses return 0 directly, the same value ln(1)/10 would give.
        if (accessCount == 0)
        {
            return await Task.FromResult(0f);
        }

        // 使用对数函数平滑访问频率的影响
        var frequencyScore = (float)Math.Log(1 + accessCount) / 10f;
        
        // Growth is logarithmic and not clamped: 1 access gives ln2/10 ≈ 0.069, and 9 give ln10/10
        // ≈ 0.23. The score passes 1 only once accessCount reaches about 22,026.
        return await Task.FromResult(frequencyScore);
    }

    /// <summary>
    /// 计算重要性评分
    /// </summary>
    public async Task<float> CalculateImportanceScoreAsync(
        MemoryImportance importance,
        CancellationToken cancellationToken = default)
    {
        // The four named levels map to fixed scores from 0.2 to 1.0; any other enum value falls
        // back to Medium's 0.5.
        var importanceScore = importance switch
        {
            MemoryImportance.Low => 0.2f,
            MemoryImportance.Medium => 0.5f,
            MemoryImportance.High => 0.8f,
            MemoryImportance.Critical => 1.0f,
            _ => 0.5f
        };

        return await Task.FromResult(importanceScore);
    }
}
