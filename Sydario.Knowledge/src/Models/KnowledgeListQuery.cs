namespace Sydario.Knowledge.Models;

/// <summary>A page of one user's document list, filtered.</summary>
public sealed class KnowledgeListQuery
{
    public string UserId { get; set; } = "";
    public string? FilenameKeyword { get; set; }
    /// <summary>Extensions with or without the dot, any case.</summary>
    public IReadOnlyList<string>? Extensions { get; set; }
    /// <summary>Whole-tag match, case-insensitive.</summary>
    public string? Tag { get; set; }
    public int Page { get; set; } = 1;
    /// <summary>10, 20 or 50; anything else gives 10.</summary>
    public int PageSize { get; set; } = 10;
}
