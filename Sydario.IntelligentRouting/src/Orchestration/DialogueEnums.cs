/*
 * Enumerations for dialogue orchestration: which intent track is being handled, which kind of
 * message reaches the user, and how a barge-in is resolved.
 */
namespace Sydario.IntelligentRouting.Orchestration;

/// <summary>
/// 对话意图（处理轨）的种类
/// </summary>
public enum DialogueIntentKind
{
    UserMessage,
    NormalChat,
    NewTopic,
    Continuation,
    Clarification,
    Greeting,
    Presence,
    Proactive
}

/// <summary>
/// 呈现给用户的消息种类
/// </summary>
public enum DialogueMessageKind
{
    FinalReply,
    Interrupted,
    Proactive
}

/// <summary>
/// 用户在意图运行中插话时的裁决动作
/// </summary>
public enum BargeInAction
{
    Inject,
    CancelActive,
    SpawnParallel
}
