using Sydario.Memory.Models;

namespace Sydario.Memory.Integration;

/// <summary>
/// 记忆相关性评分服务接口
/// </summary>
public interface IMemoryRelevanceScorer
{
    /// <summary>
    /// 计算记忆与查询的相关性分数
    /// </summary>
    /// <param name="memory">记忆项</param>
    /// <param name="query">查询文本</param>
    /// <param name="weights">相关性权重配置</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>相关性分数</returns>
    Task<MemoryRelevance> CalculateRelevanceScoreAsync(MemoryItem memory, string query, RelevanceWeights weights, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量计算相关性分数
    /// </summary>
    /// <param name="memories">记忆项数组</param>
    /// <param name="query">查询文本</param>
    /// <param name="weights">相关性权重配置</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>相关性结果数组</returns>
    Task<MemoryRelevance[]> CalculateRelevanceScoresAsync(MemoryItem[] memories, string query, RelevanceWeights weights, CancellationToken cancellationToken = default);

    /// <summary>
    /// 计算语义相似度
    /// </summary>
    /// <param name="memoryEmbedding">记忆嵌入向量</param>
    /// <param name="queryEmbedding">查询嵌入向量</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>语义相似度</returns>
    Task<float> CalculateSemanticSimilarityAsync(float[] memoryEmbedding, float[] queryEmbedding, CancellationToken cancellationToken = default);

    /// <summary>
    /// 计算时间衰减分数
    /// </summary>
    /// <param name="createdAt">记忆创建时间</param>
    /// <param name="lastAccessedAt">最后访问时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>时间衰减分数</returns>
    Task<float> CalculateTimeDecayScoreAsync(DateTime createdAt, DateTime lastAccessedAt, CancellationToken cancellationToken = default);

    /// <summary>
    /// 计算访问频率分数
    /// </summary>
    /// <param name="accessCount">访问次数</param>
    /// <param name="createdAt">创建时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>访问频率分数</returns>
    Task<float> CalculateAccessFrequencyScoreAsync(int accessCount, DateTime createdAt, CancellationToken cancellationToken = default);

    /// <summary>
    /// 计算重要性分数
    /// </summary>
    /// <param name="importance">记忆重要性</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>重要性分数</returns>
    Task<float> CalculateImportanceScoreAsync(MemoryImportance importance, CancellationToken cancellationToken = default);
}
