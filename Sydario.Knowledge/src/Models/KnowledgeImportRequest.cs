namespace Sydario.Knowledge.Models;

/// <summary>A file to import into one user's knowledge base.</summary>
public sealed class KnowledgeImportRequest
{
    public string SourcePath { get; set; } = "";
    public string UserId { get; set; } = "";
    public IProgress<string>? Progress { get; set; }
    public CancellationToken CancellationToken { get; set; }
    /// <summary>Called when the file is similar to a stored one; without it such a file is refused.</summary>
    public Func<KnowledgeImportConflict, Task<KnowledgeImportDecision>>? OnConflictAsync { get; set; }
    /// <summary>Hint passed to the conflict advisor.</summary>
    public bool? PreferKeepBoth { get; set; }
    public bool? PdfAllowOcr { get; set; }
    public bool? PdfEnableStructure { get; set; }
    public int? PdfMaxPages { get; set; }
    public int? ExcelMaxRows { get; set; }
    public int? ExcelMaxColumns { get; set; }
    public int? ExcelSheetLimit { get; set; }
}
