namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// Learns the user's preferred reply style from feedback and writes it to the agent profile.
/// </summary>
public interface IStyleLearningService
{
    /// <summary>Takes one feedback; a run of positive feedback may update the style.</summary>
    /// <remarks>Parameter names follow the app's caller (isPositive, reason).</remarks>
    Task TryLearnFromPositiveFeedbackAsync(
        string userId,
        bool isPositive,
        string? reason,
        string? metadataJson,
        CancellationToken cancellationToken = default);
}
