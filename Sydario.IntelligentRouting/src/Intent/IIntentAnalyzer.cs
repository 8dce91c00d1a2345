namespace Sydario.IntelligentRouting.Intent;

/// <summary>
/// Classifies user input into an <see cref="IntentType"/> without calling a model.
/// </summary>
public interface IIntentAnalyzer
{
    /// <summary>The primary and secondary intents of the input, with a confidence.</summary>
    Task<IntentAnalysisResult> AnalyzeIntentAsync(string input, CancellationToken cancellationToken = default);
}
