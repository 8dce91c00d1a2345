using System;

namespace Sydario.Memory.Models
{
    /// <summary>
    /// 记忆摘要模型，表示多个记忆的合并摘要
    /// </summary>
    public class MemorySummary
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// 原始记忆ID列表（被摘要的记忆）
        /// </summary>
        public string[] MemoryIds { get; set; } = Array.Empty<string>();

        /// <summary>
        /// 摘要内容
        /// </summary>
        public string SummaryContent { get; set; } = string.Empty;

        /// <summary>
        /// 关键信息提取
        /// </summary>
        public KeyInformation[] KeyInformation { get; set; } = Array.Empty<KeyInformation>();

        /// <summary>
        /// 摘要类型
        /// </summary>
        public SummaryType Type { get; set; }

        /// <summary>
        /// 压缩比例（摘要大小/原始大小）
        /// </summary>
        public float CompressionRatio { get; set; }

        /// <summary>
        /// 原始内容长度（字符数）
        /// </summary>
        public int OriginalLength { get; set; }

        /// <summary>
        /// 摘要内容长度（字符数）
        /// </summary>
        public int SummaryLength { get; set; }

        /// <summary>
        /// 生成时间（UTC）
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 使用的模型（如"Ollama/qwen2:7b"）
        /// </summary>
        public string? ModelUsed { get; set; }
    }

    /// <summary>
    /// 关键信息提取
    /// </summary>
    public class KeyInformation
    {
        /// <summary>
        /// 信息类型（如"任务状态"、"文件路径"、"配置变更"）
        /// </summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// 信息内容
        /// </summary>
        public string Content { get; set; } = string.Empty;

        /// <summary>
        /// 重要性评分（0.0-1.0）
        /// </summary>
        public float Importance { get; set; }

        /// <summary>
        /// 来源记忆ID
        /// </summary>
        public string SourceMemoryId { get; set; } = string.Empty;
    }
}
