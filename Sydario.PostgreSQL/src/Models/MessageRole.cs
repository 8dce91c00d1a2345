namespace Sydario.PostgreSQL.Models
{
    /// <summary>
    /// 消息角色（messages.role 的取值，与 MessageInfo.Role 比较）。
    /// </summary>
    public static class MessageRole
    {
        /// <summary>用户消息。</summary>
        public const short User = 0;

        /// <summary>助手回复。</summary>
        public const short Assistant = 1;
    }
}
