using System;

namespace Sydario.Memory.Models
{
    /// <summary>
    /// 记忆查询模型，用于查询和检索记忆
    /// </summary>
    public class MemoryQuery
    {
        #region 会话信息

        /// <summary>
        /// 会话ID（可选，若指定则只查询该会话内的记忆）
        /// </summary>
        public string? SessionId { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        #endregion

        #region 过滤条件

        /// <summary>
        /// 记忆类型，过滤结果（null表示不过滤）
        /// </summary>
        public MemoryType[]? Types { get; set; }

        /// <summary>
        /// 重要性级别，过滤结果（null表示不过滤）
        /// </summary>
        public MemoryImportance[]? ImportanceLevels { get; set; }

        /// <summary>
        /// 标签，过滤结果（null表示不过滤）
        /// </summary>
        public string[]? Tags { get; set; }

        /// <summary>
        /// 内容关键词（空字符串表示不按关键词搜索）
        /// </summary>
        public string? Keyword { get; set; }

        /// <summary>
        /// TurnId（过程性记忆查询专用，用于精确查找对话轮次的工具调用记忆）
        /// 若指定，SessionId将被忽略，只返回metadata.turnId匹配的记忆
        /// </summary>
        public string? TurnId { get; set; }

        /// <summary>
        /// 创建时间起始（查询此时间之后的记忆，null表示不过滤）
        /// </summary>
        public DateTime? CreatedAfter { get; set; }

        /// <summary>
        /// 创建时间结束（查询此时间之前的记忆，null表示不过滤）
        /// </summary>
        public DateTime? CreatedBefore { get; set; }

        /// <summary>
        /// 是否包含已过期的记忆（默认false）
        /// </summary>
        public bool IncludeExpired { get; set; } = false;

        /// <summary>
        /// 是否只查询已压缩的记忆（null表示不过滤）
        /// </summary>
        public bool? OnlyCompressed { get; set; }

        #endregion

        #region 分页和排序

        /// <summary>
        /// 返回结果数量限制（默认20）
        /// </summary>
        public int MaxResults { get; set; } = 20;

        /// <summary>
        /// 跳过的结果数量（用于分页，默认0）
        /// </summary>
        public int Skip { get; set; } = 0;

        /// <summary>
        /// 排序字段（默认按相关性排序）
        /// </summary>
        public MemorySortField SortField { get; set; } = MemorySortField.Relevance;

        /// <summary>
        /// 排序方向（默认降序）
        /// </summary>
        public SortDirection SortDirection { get; set; } = SortDirection.Descending;

        #endregion

        #region 缓存选项

        /// <summary>
        /// 是否使用缓存（null表示使用默认设置）
        /// </summary>
        public bool? UseCache { get; set; } = null;

        /// <summary>
        /// 覆盖结果缓存 TTL（秒，null 表示使用默认值）
        /// </summary>
        public int? OverrideResultCacheTtlSeconds { get; set; } = null;

        #endregion
    }
}
