using System;

namespace Sydario.PostgreSQL.Models
{
    /// <summary>
    /// 会话简要信息（对应 conversations 表）。
    /// </summary>
    public class ConversationInfo
    {
        /// <summary>会话 ID。</summary>
        public Guid Id { get; set; }

        /// <summary>所属用户 ID。</summary>
        public string UserId { get; set; } = string.Empty;

        /// <summary>会话标题。</summary>
        public string? Title { get; set; }

        /// <summary>创建时间。</summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>最近更新时间。</summary>
        public DateTime UpdatedAt { get; set; }

        /// <summary>消息数量（列表查询时可带出）。</summary>
        public int MessageCount { get; set; }
    }
}
