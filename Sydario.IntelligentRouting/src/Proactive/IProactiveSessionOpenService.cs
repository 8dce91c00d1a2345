namespace Sydario.IntelligentRouting.Proactive;

/// <summary>Lets the assistant speak first when the user opens a conversation.</summary>
public interface IProactiveSessionOpenService
{
    /// <summary>The opening line for this session, or a result with ShouldSpeak false.</summary>
    Task<ProactiveSessionOpenResult?> TryOpenAsync(string userId, string sessionId, CancellationToken cancellationToken = default);
}

/// <summary>What the assistant says on opening a session.</summary>
public sealed class ProactiveSessionOpenResult
{
    public bool ShouldSpeak { get; init; }
    public string Content { get; init; } = string.Empty;
}
