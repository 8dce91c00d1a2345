namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// ConversationMessageItem.Role 的取值（与 conversation_messages.role 一致：0 用户、1 助手）。
/// </summary>
public static class ConversationMessageRole
{
    public const short User = 0;
    public const short Assistant = 1;
    public const short Tool = 2;
}
