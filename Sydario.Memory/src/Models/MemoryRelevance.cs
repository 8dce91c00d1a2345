/*
 * Holds the scoring data for retrieval. MemoryRelevance records how one memory scored against a
 * query, RelevanceWeights holds per-dimension weights with a check and a rescale to a sum of 1,
 * and MemoryResult carries a memory with its scores to callers. MemoryResult.FromDynamic rebuilds
 * a result by reflection from any object exposing same-named properties, and ToString renders it
 * for display. None of these types computes a score; they only store them.
 */
using System;

namespace Sydario.Memory.Models
{
    /// <summary>
    /// 记忆相关性模型，表示记忆与查询的相关性评分
    /// </summary>
    public class MemoryRelevance
    {
        /// <summary>
        /// 记忆ID（关联的记忆项）
        /// </summary>
        public string MemoryId { get; set; } = string.Empty;

        /// <summary>
        /// 查询文本（用于计算相关性的查询）
        /// </summary>
        public string Query { get; set; } = string.Empty;

        /// <summary>
        /// 相关性总评分（0.0-1.0，越高越相关）
        /// </summary>
        public float RelevanceScore { get; set; }

        /// <summary>
        /// 相关性权重配置
        /// </summary>
        public RelevanceWeights Weights { get; set; } = new RelevanceWeights();

        /// <summary>
        /// 各维度评分明细
        /// </summary>
        public float SemanticSimilarity { get; set; }
        /// <summary>
        /// These per-dimension scores sit next to SemanticSimilarity, and nothing here combines
        /// them into RelevanceScore.
        /// </summary>
        public float TimeDecayScore { get; set; }
        public float AccessFrequencyScore { get; set; }
        public float ImportanceScore { get; set; }

        /// <summary>
        /// 匹配原因（人类可读的匹配说明）
        /// </summary>
        public string MatchReason { get; set; } = string.Empty;

        /// <summary>
        /// 计算时间（UTC）
        /// </summary>
        public DateTime CalculatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// 相关性权重配置
    /// </summary>
    public class RelevanceWeights
    {
        /// <summary>
        /// 语义相似度权重（默认0.4，语义匹配最重要）
        /// </summary>
        public float SemanticSimilarity { get; set; } = 0.4f;

        /// <summary>
        /// 时间衰减权重（默认0.3，最近的记忆更相关）
        /// </summary>
        public float TimeDecay { get; set; } = 0.3f;

        /// <summary>
        /// 访问频率权重（默认0.2，访问频繁的记忆更重要）
        /// </summary>
        public float AccessFrequency { get; set; } = 0.2f;

        /// <summary>
        /// 重要性权重（默认0.1，重要记忆总是优先）
        /// </summary>
        public float Importance { get; set; } = 0.1f;

        /// <summary>
        /// 可选：上下文相关性权重（默认0.1，与当前会话相关的记忆更相关）
        /// </summary>
        public float? ContextRelevance { get; set; } = 0.1f;

        /// <summary>
        /// 验证权重总和是否等于1.0
        /// </summary>
        public bool IsValid()
        {
            // ContextRelevance is left out of the sum, so the defaults pass: 0.4 + 0.3 + 0.2 + 0.1
            // equals 1 within the 0.001 tolerance, even though ContextRelevance adds another 0.1.
            var total = SemanticSimilarity + TimeDecay + AccessFrequency + Importance;
            return Math.Abs(total - 1.0f) < 0.001f; // 允许0.1%的浮点误差
        }

        /// <summary>
        /// 标准化权重（确保总和为1.0）
        /// </summary>
        public void Normalize()
        {
            // Rescales the four summed weights in proportion. For example, 0.8, 0.6, 0.4 and 0.2
            // total 2.0 and become 0.4, 0.3, 0.2 and 0.1. A total of zero or less leaves every
            // weight unchanged, and ContextRelevance is never touched.
            var total = SemanticSimilarity + TimeDecay + AccessFrequency + Importance;
            if (total > 0)
            {
                SemanticSimilarity /= total;
                TimeDecay /= total;
                AccessFrequency /= total;
                Importance /= total;
            }
        }
    }

    /// <summary>
    /// 记忆检索结果，包含记忆和其相关性评分
    /// </summary>
    public class MemoryResult
    {
        /// <summary>
        /// 记忆项
        /// </summary>
        public MemoryItem? Memory { get; set; }

        /// <summary>
        /// 相关性评分（综合评分）
        /// </summary>
        public float RelevanceScore { get; set; }

        /// <summary>
        /// 语义相似度
        /// </summary>
        public float SemanticSimilarity { get; set; }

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
        /// 复合评分（用于排序）
        /// </summary>
        public float CompositeScore { get; set; }

        /// <summary>
        /// 匹配原因说明
        /// </summary>
        public string MatchReason { get; set; } = string.Empty;

        /// <summary>
        /// 重写ToString方法，返回记忆内容
        /// </summary>
        public override string ToString()
        {
            // Without a memory, or with empty content, only a one-line summary is produced,
            // showing "未知" when Memory is null. Scores print with two decimals, so 0.856 shows as
            // 0.86, using the current culture's separator.
            if (Memory == null || string.IsNullOrEmpty(Memory.Content))
            {
                return $"记忆ID: {Memory?.Id ?? "未知"}, 匹配原因: {MatchReason}, 相关性: {RelevanceScore:F2}";
            }

            // CreatedAt is printed as stored, without time-zone conversion, so UTC timestamps
            // appear as UTC.
            return $"记忆内容: {Memory.Content}\n" +
                   $"记忆ID: {Memory.Id}\n" +
                   $"类型: {Memory.Type}\n" +
                   $"重要性: {Memory.Importance}\n" +
                   $"创建时间: {Memory.CreatedAt:yyyy-MM-dd HH:mm:ss}\n" +
                   $"匹配原因: {MatchReason}\n" +
                   $"相关性评分: {RelevanceScore:F2}\n" +
                   $"综合评分: {CompositeScore:F2}";
        }

        /// <summary>
        /// 从动态对象转换为MemoryResult（用于处理匿名类型）
        /// </summary>
        public static MemoryResult FromDynamic(object dynamicObj)
        {
            // A real MemoryResult is returned as the same instance, not a copy, so later changes
            // affect the caller's object. A null argument fails this pattern check and then throws
            // NullReferenceException at GetType.
            if (dynamicObj is MemoryResult result)
            {
                return result;
            }

            // 如果已经是MemoryResult类型（虽然可能看起来像是动态类型）
            var type = dynamicObj.GetType();
            if (type.FullName == "Sydario.Memory.Models.MemoryResult")
            {
                return (MemoryResult)dynamicObj;
            }

            // 对于匿名类型或其他动态类型，尝试通过反射获取属性
            var memoryResult = new MemoryResult();

            // Each property is looked up by exact name and copied only when its runtime value has
            // the expected type. A Memory that is not a MemoryItem becomes null, and a score held
            // as double or int is skipped and stays 0.
            var memoryProp = type.GetProperty("Memory");
            if (memoryProp != null)
            {
                var memObj = memoryProp.GetValue(dynamicObj);
                memoryResult.Memory = memObj as MemoryItem;
                // This diagnostic output goes straight to the console, not through a logger.
                System.Console.WriteLine($"[DEBUG] FromDynamic: Memory字段提取 - 值类型={memObj?.GetType().FullName ?? "null"}, 是否为null={memObj == null}");
            }
            else
            {
                System.Console.WriteLine($"[DEBUG] FromDynamic: 未找到Memory属性 - 对象类型={type.FullName}");
            }

            var relevanceScoreProp = type.GetProperty("RelevanceScore");
            if (relevanceScoreProp != null)
            {
                var score = relevanceScoreProp.GetValue(dynamicObj);
                if (score is float f)
                {
                    memoryResult.RelevanceScore = f;
                }
            }

            var semanticSimilarityProp = type.GetProperty("SemanticSimilarity");
            if (semanticSimilarityProp != null)
            {
                var sim = semanticSimilarityProp.GetValue(dynamicObj);
                if (sim is float f)
                {
                    memoryResult.SemanticSimilarity = f;
                }
            }

            var timeDecayProp = type.GetProperty("TimeDecayScore");
            if (timeDecayProp != null)
            {
                var time = timeDecayProp.GetValue(dynamicObj);
                if (time is float f)
                {
                    memoryResult.TimeDecayScore = f;
                }
            }

            var accessFreqProp = type.GetProperty("AccessFrequencyScore");
            if (accessFreqProp != null)
            {
                var access = accessFreqProp.GetValue(dynamicObj);
                if (access is float f)
                {
                    memoryResult.AccessFrequencyScore = f;
                }
            }

            var importanceProp = type.GetProperty("ImportanceScore");
            if (importanceProp != null)
            {
                var impo = importanceProp.GetValue(dynamicObj);
                if (impo is float f)
                {
                    memoryResult.ImportanceScore = f;
                }
            }

            var compositeScoreProp = type.GetProperty("CompositeScore");
            if (compositeScoreProp != null)
            {
                var cs = compositeScoreProp.GetValue(dynamicObj);
                if (cs is float f)
                {
                    memoryResult.CompositeScore = f;
                }
            }

            var matchReasonProp = type.GetProperty("MatchReason");
            if (matchReasonProp != null)
            {
                var mr = matchReasonProp.GetValue(dynamicObj);
                if (mr is string s)
                {
                    memoryResult.MatchReason = s;
                }
            }

            // Properties missing on the source keep their defaults: a null Memory, zero scores and
            // an empty MatchReason.
            return memoryResult;
        }
    }
}
