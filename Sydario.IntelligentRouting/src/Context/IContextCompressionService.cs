namespace Sydario.IntelligentRouting.Context;

/// <summary>Decides which dialogue turns to keep (and what to summarise) within a length budget.</summary>
public interface IContextCompressionService
{
    /// <param name="conversationHistory">Turns, oldest first.</param>
    /// <param name="maxContextLength">Budget in characters.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    Task<ContextCompressionResult> DecideCompressionAsync(
        List<ConversationTurn> conversationHistory,
        int maxContextLength,
        CancellationToken cancellationToken = default);
}
