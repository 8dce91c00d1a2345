namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// Keeps the dialogue history of each session and selects the context for the next turn.
/// </summary>
public interface IContextAwareDialogueManager
{
    /// <summary>The context selected for the current input.</summary>
    Task<DialogueContext> GetIntelligentContextAsync(string userId, string sessionId, string currentInput, CancellationToken cancellationToken = default);

    /// <summary>Stores one user/assistant turn.</summary>
    Task StoreConversationTurnAsync(
        string userId,
        string sessionId,
        string userInput,
        string aiResponse,
        CancellationToken cancellationToken = default);

    /// <summary>Trims the session's history to the newest turns.</summary>
    Task CleanupExpiredHistoryAsync(string userId, string sessionId, int maxTurns = 50, CancellationToken cancellationToken = default);
}
