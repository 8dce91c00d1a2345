namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// 用户一句话所需的能力类别（<see cref="CapabilityIntentClassifier"/> 的结果）。
/// The name is what ThinkingContext.CapabilityClass records.
/// </summary>
public enum CapabilityClass
{
    /// <summary>No special capability: the router decides freely.</summary>
    None,

    /// <summary>Live outside data (weather, prices, news) that this local assistant cannot fetch.</summary>
    ExternalRealtime,

    /// <summary>Something the user told the assistant before (long-term memory).</summary>
    MemoryRecall,

    /// <summary>What was talked about in a time window (conversation history).</summary>
    TemporalRecall,

    /// <summary>Questions answered from the user's imported knowledge documents.</summary>
    KnowledgeDocument,

    /// <summary>Creative writing (poems, stories, lyrics ...).</summary>
    Creative
}
