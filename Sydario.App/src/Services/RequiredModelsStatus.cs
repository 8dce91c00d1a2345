namespace Sydario.App.Services;

/// <summary>Result of one <see cref="IRequiredModelsGate.EvaluateAsync"/> run.</summary>
public sealed class RequiredModelsStatus
{
    private RequiredModelsStatus(IReadOnlyList<string> missingModels, DateTime evaluatedAt)
    {
        MissingModels = missingModels;
        EvaluatedAt = evaluatedAt;
    }

    /// <summary>True when every required model is bound and present in Ollama.</summary>
    public bool IsReady => MissingModels.Count == 0;

    /// <summary>Display names of the required slots that are unbound or whose model is missing.</summary>
    public IReadOnlyList<string> MissingModels { get; }

    public DateTime EvaluatedAt { get; }

    /// <summary>A clause without a final full stop (callers append their own guidance).</summary>
    public string SummaryMessage => IsReady
        ? "必需模型已就绪"
        : "必需模型未就绪：" + string.Join("、", MissingModels);

    public static RequiredModelsStatus Ready() => new(Array.Empty<string>(), DateTime.Now);

    public static RequiredModelsStatus NotReady(params string[] missingModels) =>
        new(missingModels.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().ToArray(), DateTime.Now);

    /// <summary>Same readiness and same missing slots.</summary>
    internal bool SameOutcomeAs(RequiredModelsStatus? other) =>
        other is not null && other.MissingModels.SequenceEqual(MissingModels);
}
