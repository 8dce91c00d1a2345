namespace Sydario.IntelligentRouting.Profile;

/// <summary>
/// Publish gate: identity layers are never written automatically (the user confirms them);
/// other injectable layers only with enough confidence.
/// </summary>
public sealed class TocProfilePublishGate : IProfilePublishGate
{
    public const double MinAutoPublishConfidence = 0.85;

    public Task<bool> CanAutoPublishAsync(string layerKey, double confidence, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(layerKey)
            || layerKey.StartsWith("identity.", StringComparison.Ordinal)
            || !AgentProfileKeys.InjectAllowlist.Contains(layerKey))
            return Task.FromResult(false);

        return Task.FromResult(confidence >= MinAutoPublishConfidence);
    }
}
