namespace Sydario.Knowledge.Models;

/// <summary>A stored document the file being imported is similar to, with the advisor's advice.</summary>
public sealed class KnowledgeImportConflict
{
    public Guid ExistingDocumentId { get; set; }
    public string ExistingOriginalFilename { get; set; } = "";
    /// <summary>0..1.</summary>
    public double SimilarityScore { get; set; }
    /// <summary>cancel | overwrite | keep_both; null when no advisor answered.</summary>
    public string? AdviceRecommend { get; set; }
    public string? AdviceReason { get; set; }
}
