using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Habit;

/// <summary>
/// Habit step: the fast path that lets the small fine-tuned router model decide a step before
/// the full model is asked.
/// </summary>
public interface IHabitStepInferrer
{
    /// <summary>A decision for this step, or null when the fast path declines.</summary>
    Task<RouterDecision?> TryInferStepAsync(
        UserInput input,
        ThinkingContext context,
        CancellationToken cancellationToken = default);
}
