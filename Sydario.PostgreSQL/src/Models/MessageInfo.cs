using System;

namespace Sydario.PostgreSQL.Models
{
    /// <summary>
    /// 会话消息记录（对应 messages 表）。
    /// </summary>
    public class MessageInfo
    {
        /// <summary>消息 ID。</summary>
        public Guid Id { get; set; }

        /// <summary>所属会话 ID。</summary>
        public Guid ConversationId { get; set; }

        /// <summary>回合 ID（同一用户一轮对话）。</summary>
        public Guid TurnId { get; set; }

        /// <summary>角色（如 user / assistant）。</summary>
        public short Role { get; set; }

        /// <summary>消息正文。</summary>
        public string Content { get; set; } = string.Empty;

        /// <summary>消息创建时间。</summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>token 估计值（可空）。</summary>
        public int? Tokens { get; set; }

        /// <summary>重要性（可空）。</summary>
        public short? Importance { get; set; }

        /// <summary>消息元数据 JSON 字符串（可空）。</summary>
        public string? MetadataJson { get; set; }
    }
}
