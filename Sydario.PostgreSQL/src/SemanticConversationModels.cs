/*
 * Two mutable DTOs for batch writes. ConversationMessageInsert items go to
 * AppendConversationMessagesAsync and RoutingFeedbackInsert items go to
 * AppendRoutingFeedbackAsync.
 */
using System;

namespace Sydario.PostgreSQL
{
    /// <summary>
    /// 批量会话消息持久化 DTO。
    /// </summary>
    public sealed class ConversationMessageInsert
    {
        /// <summary>
        /// Has no initializer, so it stays Guid.Empty unless the caller assigns one. This differs
        /// from InteractionEventInsert, which generates a GUID.
        /// </summary>
        public Guid Id { get; set; }
        public Guid ConversationId { get; set; }
        public Guid TurnId { get; set; }
        public short Role { get; set; }
        public string Content { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public int? Tokens { get; set; }
        public short? Importance { get; set; }
        /// <summary>
        /// Defaults to "{}" and is non-nullable, while RoutingFeedbackInsert.MetadataJson is
        /// nullable with no default.
        /// </summary>
        public string MetadataJson { get; set; } = "{}";
    }

    /// <summary>
    /// 批量路由反馈落库 DTO（与 <c>routing_feedback</c> 行对齐）。
    /// </summary>
    public sealed class RoutingFeedbackInsert
    {
        public Guid Id { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string UserInput { get; set; } = string.Empty;
        public string SystemResponse { get; set; } = string.Empty;
        public string RoutingOutputJson { get; set; } = "{}";
        public bool IsCorrect { get; set; }
        public DateTime FeedbackTimestamp { get; set; }
        public string? FeedbackReason { get; set; }
        public string? SessionId { get; set; }
        public Guid? TurnId { get; set; }
        public string? MetadataJson { get; set; }
    }
}
