namespace Sydario.Knowledge.Models;

/// <summary>Outcome of an import; <see cref="Message"/> is meant for display.</summary>
public sealed class KnowledgeImportResult
{
    public bool Success { get; set; }
    public bool Cancelled { get; set; }
    /// <summary>The same bytes were already imported; <see cref="DocumentId"/> is the stored one.</summary>
    public bool SkippedDuplicate { get; set; }
    public Guid? DocumentId { get; set; }
    public string Message { get; set; } = "";
}
