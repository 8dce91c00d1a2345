namespace Sydario.IntelligentRouting.Profile;

/// <summary>Decides whether a learned profile layer may be written without asking the user.</summary>
public interface IProfilePublishGate
{
    Task<bool> CanAutoPublishAsync(string layerKey, double confidence, CancellationToken cancellationToken = default);
}
