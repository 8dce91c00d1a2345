namespace Sydario.App.Chat.Services;

/// <summary>The agent's state after its last dispatch, as the chat pane freezes it into the next turn.</summary>
public sealed record AgentDispatchState(string? Emotion);

/// <summary>
/// Holds the agent's last dispatch state for the process; the chat pane reads its emotion into
/// <c>UserInput.FrozenCurrentEmotion</c>. Null until a dispatch records one.
/// </summary>
public static class AgentExecutionService
{
    private static AgentDispatchState? _lastDispatchState;

    public static AgentDispatchState? LastDispatchState
    {
        get => Volatile.Read(ref _lastDispatchState);
        set => Volatile.Write(ref _lastDispatchState, value);
    }
}
