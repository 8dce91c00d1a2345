/*
 * Mutable record of one document job. It holds the source identity (file name, content hash, path,
 * kind) and the owner. It also holds the status with progress and error text, the processing
 * switches, the engine ids, the timing and the page results.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

public sealed class DocumentVisionJob
{
    public Guid Id { get; set; }

    public string Filename { get; set; } = "";

    public string ContentSha256 { get; set; } = "";

    public string? SourcePath { get; set; }

    public DocumentSourceKind SourceKind { get; set; }

    public string? UserId { get; set; }

    public DocumentVisionJobStatus Status { get; set; }

    public double Progress { get; set; }

    public string? ProgressMessage { get; set; }

    public string? ErrorMessage { get; set; }

    public int PageCount { get; set; }

    public bool AllowOcr { get; set; } = true;

    public bool EnableStructure { get; set; }

    public bool AutoVisionOnFigures { get; set; }

    public int Dpi { get; set; } = 300;

    /// <summary>
    /// The page filter is kept here as serialized text, not as the list of page numbers used by the
    /// request and options types.
    /// </summary>
    public string? PagesFilterJson { get; set; }

    public string? EngineOcr { get; set; }

    public string? EngineStructure { get; set; }

    public string? EngineVision { get; set; }

    public long? DurationMs { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    public List<DocumentVisionPageResult> Pages { get; set; } = new();
}
