using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Reflex;

/// <summary>
/// Builds the reflex model's conditioned input (persona prefix, recent turns, current sentence),
/// aligned with how training samples are written.
/// </summary>
public interface IReflexConditionedInputFactory
{
    /// <summary>The conditioned single-line input for the reflex model.</summary>
    Task<string> BuildInferInputAsync(UserInput input, CancellationToken cancellationToken = default);
}
