namespace Sydario.IntelligentRouting.BackgroundAgent;

/// <summary>
/// A periodic background task run by <see cref="AgentSchedulerHooks"/>.
/// </summary>
public interface IAgentTask
{
    /// <summary>Task name (for logs).</summary>
    string Name { get; }

    /// <summary>Seconds between runs.</summary>
    int IntervalSeconds { get; }

    /// <summary>Runs the task once.</summary>
    Task ExecuteAsync(CancellationToken cancellationToken = default);

    /// <summary>Whether the task is due.</summary>
    bool ShouldExecute();

    /// <summary>Records that a run finished, successfully or not.</summary>
    void RecordExecution(bool success);
}
