/*
 * Holds one stored memory: its content, optional embedding, classification, tags, metadata and
 * timing. Helpers convert Tags and Metadata to and from JSON strings for storage and track access
 * and expiry. The Set…FromJson methods do not throw on malformed JSON; they fall back to an empty
 * collection. Expiry is measured from CreatedAt, not from the last access, so UpdateAccessInfo
 * does not extend a memory's life.
 */
using System;
using System.Text.Json;

namespace Sydario.Memory.Models
{
    /// <summary>
    /// 记忆项，表示存储在记忆系统中的单个记忆条目
    /// </summary>
    public class MemoryItem
    {
        #region 核心字段

        /// <summary>
        /// 记忆唯一标识符
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// 记忆内容（可压缩字段）
        /// </summary>
        public string Content { get; set; } = string.Empty;

        /// <summary>
        /// 语义向量（可选）
        /// 用于语义搜索和相似性匹配
        /// </summary>
        public float[]? Embedding { get; set; }

        /// <summary>
        /// 会话标识符
        /// </summary>
        public string? SessionId { get; set; }

        /// <summary>
        /// 用户标识符
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        #endregion

        #region 分类与分组

        /// <summary>
        /// 记忆类型，决定衰减规则和重要性权重
        /// </summary>
        public MemoryType Type { get; set; }

        /// <summary>
        /// 重要性级别
        /// </summary>
        public MemoryImportance Importance { get; set; }

        /// <summary>
        /// 标签数组（序列化为JSON）
        /// </summary>
        public string[] Tags { get; set; } = Array.Empty<string>();

        /// <summary>
        /// 元数据（序列化为JSON）
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> Metadata { get; set; } =
            new System.Collections.Generic.Dictionary<string, object>();

        #endregion

        #region 时间追踪

        /// <summary>
        /// 创建时间（UTC）
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 最后访问时间（UTC）
        /// </summary>
        public DateTime LastAccessedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 访问计数
        /// </summary>
        public int AccessCount { get; set; }

        #endregion

        #region 生命周期管理

        /// <summary>
        /// 过期时间（可选，null表示不过期）
        /// </summary>
        public TimeSpan? ExpirationTime { get; set; }

        /// <summary>
        /// 是否已压缩
        /// </summary>
        public bool IsCompressed { get; set; }

        /// <summary>
        /// 压缩比例（0.0-1.0）
        /// </summary>
        public float? CompressionRatio { get; set; }

        #endregion

        // B-01: 元数据序列化/反序列化
        public string GetMetadataJson()
        {
            // Values are serialised by their runtime type, but after a round trip through
            // SetMetadataFromJson they come back as JsonElement, not their original types.
            return JsonSerializer.Serialize(Metadata);
        }

        public void SetMetadataFromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                // Null or empty input clears the metadata instead of keeping the previous values.
                Metadata = new System.Collections.Generic.Dictionary<string, object>();
                return;
            }

            try
            {
                // System.Text.Json turns each object value into a JsonElement, so code reading
                // Metadata after loading must unwrap those instead of casting to string or int. A
                // JSON literal null yields a null dictionary, which becomes empty.
                var dict = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                Metadata = dict ?? new System.Collections.Generic.Dictionary<string, object>();
            }
            catch (JsonException)
            {
                // 无效的 JSON 时重置为空字典
                // 调用方应通过日志或异常处理层记录此事件
                Metadata = new System.Collections.Generic.Dictionary<string, object>();
            }
        }

        // B-02: 标签序列化/反序列化
        public string GetTagsJson()
        {
            return JsonSerializer.Serialize(Tags);
        }

        public void SetTagsFromJson(string json)
        {
            // As with metadata, null, empty, a JSON null or invalid JSON all leave Tags as an
            // empty array, replacing whatever was there.
            if (string.IsNullOrEmpty(json))
            {
                Tags = Array.Empty<string>();
                return;
            }

            try
            {
                var arr = JsonSerializer.Deserialize<string[]>(json);
                Tags = arr ?? Array.Empty<string>();
            }
            catch (JsonException)
            {
                // 无效的 JSON 时重置为空数组
                // 调用方应通过日志或异常处理层记录此事件
                Tags = Array.Empty<string>();
            }
        }

        /// <summary>更新访问信息 - B-03</summary>
        public void UpdateAccessInfo()
        {
            LastAccessedAt = DateTime.UtcNow;
            // Both LastAccessedAt and AccessCount change on every call, and neither affects
            // IsExpired.
            AccessCount++;
        }

        /// <summary>记忆是否已过期（基于 ExpirationTime 判断） - B-04</summary>
        public bool IsExpired()
        {
            if (!ExpirationTime.HasValue)
                return false;
            // A memory expires only when strictly more than ExpirationTime has passed since
            // CreatedAt. With one hour set, a memory created 90 minutes ago is expired, but one
            // created exactly an hour ago is not. DateTime subtraction ignores Kind, so CreatedAt
            // must hold UTC for this result to hold.
            return (DateTime.UtcNow - CreatedAt) > ExpirationTime.Value;
        }
    }
}
