using System;

namespace Sydario.PostgreSQL.Models
{
    /// <summary>
    /// 新增一条交互事件（写入 interaction_events 表）。
    /// </summary>
    public sealed class InteractionEventInsert
    {
        /// <summary>事件 ID；未指定则生成 GUID。</summary>
        public Guid Id { get; init; } = Guid.NewGuid();

        /// <summary>所属用户 ID。</summary>
        public required string UserId { get; init; }

        /// <summary>会话 ID。</summary>
        public string? SessionId { get; init; }

        /// <summary>会话对话 ID（与 interaction_events.conversation_id 一致）。</summary>
        public string? ConversationId { get; init; }

        /// <summary>事件类别（如 message/feedback/…）。</summary>
        public required string Category { get; init; }

        /// <summary>事件动作名（如 assistant_reply）。</summary>
        public required string Action { get; init; }

        /// <summary>隐私级别：normal / sanitized / secure。</summary>
        public string PrivacyLevel { get; init; } = "normal";

        /// <summary>事件时间（UTC）；默认当前 UTC 时间。</summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

        /// <summary>附加 JSON 载荷（可为 null）。</summary>
        public string? PayloadJson { get; init; }
    }

    /// <summary>
    /// 了解用户 Insight 任务查询返回的事件行（轻量字段）。
    /// </summary>
    public sealed class InteractionEventQueryRow
    {
        /// <summary>事件类别。</summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>事件动作名。</summary>
        public string Action { get; set; } = string.Empty;

        /// <summary>附加 JSON 载荷（可为 null）。</summary>
        public string? PayloadJson { get; set; }

        /// <summary>事件时间（UTC）。</summary>
        public DateTime TimestampUtc { get; set; }

        /// <summary>会话 ID（可为 null）。</summary>
        public string? SessionId { get; set; }
    }
}
