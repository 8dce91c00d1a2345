namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// Summarizes earlier conversation turns so long dialogues fit the model's context.
/// </summary>
public interface IConversationSummarizer
{
    /// <summary>Summarizes the turns with the given strategy.</summary>
    Task<ConversationSummary> SummarizeConversationAsync(
        List<ConversationTurn> conversationHistory,
        SummarizationStrategy strategy,
        CancellationToken cancellationToken = default);
}
