namespace Sydario.Knowledge.Routing;

/// <summary>What routing matches a document by: its title stem, aliases and keywords.</summary>
public sealed class KnowledgeRoutingTerms
{
    public string TitleStem { get; init; } = "";
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
}
