namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 对话摘要策略
/// </summary>
public enum SummarizationStrategy
{
    Full,
    Incremental,
    KeyPoints,
    Thematic
}

/// <summary>
/// 对话语气
/// </summary>
public enum ConversationTone
{
    Neutral,
    Formal,
    Friendly,
    Professional,
    Casual,
    Urgent
}

/// <summary>
/// 对话上下文压缩策略
/// </summary>
public enum CompressionStrategy
{
    KeepAll,
    SelectiveKeep,
    Summarize,
    Hybrid
}
