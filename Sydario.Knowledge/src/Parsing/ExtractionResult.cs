namespace Sydario.Knowledge.Parsing;

/// <summary>Text taken from a file, or why it could not be.</summary>
public sealed class ExtractionResult
{
    public bool Success { get; init; }
    public string FullText { get; init; } = "";
    public string? Error { get; init; }
    /// <summary>Non-fatal notes, e.g. rows left out by a limit.</summary>
    public IReadOnlyList<string>? Warnings { get; init; }

    public static ExtractionResult Ok(string text, IReadOnlyList<string>? warnings = null) =>
        new() { Success = true, FullText = text, Warnings = warnings };

    public static ExtractionResult Fail(string error) => new() { Success = false, Error = error };
}
