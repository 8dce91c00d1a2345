using System;
using System.Collections.Generic;

namespace Sydario.Memory.Models
{
    /// <summary>
    /// 记忆统计信息模型
    /// </summary>
    public class MemoryStatistics
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// 总记忆数量（包括工作记忆）
        /// </summary>
        public int TotalMemories { get; set; }

        /// <summary>
        /// 已压缩记忆数量
        /// </summary>
        public int CompressedMemories { get; set; }

        /// <summary>
        /// 过期记忆数量
        /// </summary>
        public int ExpiredMemories { get; set; }

        /// <summary>
        /// 总存储大小（字节，估算值）
        /// </summary>
        public long TotalStorageSize { get; set; }

        /// <summary>
        /// 按类型统计
        /// </summary>
        public Dictionary<MemoryType, int> MemoriesByType { get; set; } = new Dictionary<MemoryType, int>();

        /// <summary>
        /// 按重要性统计
        /// </summary>
        public Dictionary<MemoryImportance, int> MemoriesByImportance { get; set; } = new Dictionary<MemoryImportance, int>();

        /// <summary>
        /// 平均每条记忆的访问次数
        /// </summary>
        public double AverageAccessCount { get; set; }

        /// <summary>
        /// 最活跃的记忆类型（访问最多）
        /// </summary>
        public MemoryType? MostActiveType { get; set; }

        /// <summary>
        /// 最活跃的重要性级别
        /// </summary>
        public MemoryImportance? MostActiveImportance { get; set; }

        /// <summary>
        /// 统计时间（UTC）
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    }
}
