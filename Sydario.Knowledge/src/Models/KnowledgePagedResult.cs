namespace Sydario.Knowledge.Models;

/// <summary>One page of the document list with the total that matched the filters.</summary>
public sealed class KnowledgePagedResult
{
    public IReadOnlyList<KnowledgeDocumentListItem> Items { get; set; } = Array.Empty<KnowledgeDocumentListItem>();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages => PageSize <= 0 ? 0 : (TotalCount + PageSize - 1) / PageSize;
}
