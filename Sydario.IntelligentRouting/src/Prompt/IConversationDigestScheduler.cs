namespace Sydario.IntelligentRouting.Prompt;

/// <summary>Queues a user for a rolling conversation digest after a turn (the app runs the work).</summary>
public interface IConversationDigestScheduler
{
    void Enqueue(string userId);
}
