/*
 * Where a message reference came from. The enum is internal to the app assembly, and its values
 * are fixed explicitly.
 */
namespace Sydario.App.Utils;

/// <summary>消息引用的来源。</summary>
internal enum MessageReferenceSourceKind
{
    UserAttached = 0,
    RoutingProtocol = 1,
    TriggeringUserMessage = 2,
}
