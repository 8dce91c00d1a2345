/*
 * Plain data for storage decisions: two thresholds, with defaults of 0.4 and 0.5, and a result
 * type that reports each storage choice with the scores and reason behind it.
 */
using WslContainerd.Logging.Abstractions;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Observability
{
    /// <summary>
    /// 存储策略配置
    /// </summary>
    public class StoragePolicyConfig
    {
        /// <summary>最小信息密度</summary>
        public float MinDensity { get; set; } = 0.4f;

        /// <summary>最小持久价值</summary>
        public float MinValue { get; set; } = 0.5f;
    }

    /// <summary>
    /// 存储决策结果
    /// </summary>
    public class StorageDecision
    {
        /// <summary>
        /// Each of these three flags is set independently of the others.
        /// </summary>
        public bool ShouldStoreUserInput { get; set; }
        public bool ShouldStoreAiResponse { get; set; }
        public bool ShouldCreateSemanticMemory { get; set; }
        public string Reason { get; set; } = string.Empty;
        public float InformationDensity { get; set; }
        public float PersistentValue { get; set; }
        public bool IsUnique { get; set; }
    }
}
