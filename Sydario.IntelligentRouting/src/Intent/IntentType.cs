namespace Sydario.IntelligentRouting.Intent;

/// <summary>
/// 意图类型（工具以 SupportedIntents 声明自己服务的意图）
/// </summary>
public enum IntentType
{
    Unknown,
    Question,
    Query,
    Information,
    InformationRequest,
    Conversation,
    Chat,
    Dialogue,
    Command,
    TaskExecution,
    Management,
    Analysis,
    DataAnalysis,
    Generation,
    ImageManipulation,
    CapabilityQuery,
    TechnicalSupport,

    /// <summary>旧写法别名（记忆工具仍在用），同 <see cref="Unknown"/>。</summary>
    UNKNOWN = Unknown,

    /// <summary>旧写法别名，同 <see cref="Query"/>。</summary>
    QUERY = Query,

    /// <summary>旧写法别名，同 <see cref="Conversation"/>。</summary>
    CONVERSATION = Conversation
}
