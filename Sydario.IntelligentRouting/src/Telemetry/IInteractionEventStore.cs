namespace Sydario.IntelligentRouting.Telemetry;

/// <summary>
/// Records user interaction events (fire-and-forget) for later analysis.
/// </summary>
public interface IInteractionEventStore
{
    /// <summary>Records one interaction event.</summary>
    void Record(InteractionEventRecord record);

    /// <summary>Records the completion of a tool run.</summary>
    void RecordToolCompleted(ToolCompletedEvent evt);
}
