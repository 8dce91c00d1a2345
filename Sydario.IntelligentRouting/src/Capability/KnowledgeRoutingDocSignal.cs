/*
 * Holds one knowledge-base document's match data: its original filename, title stem, and alias and
 * keyword lists, each defaulting to empty.
 */
namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// 知识库短目录中的一份文档：用于匹配用户输入的文件名、标题词干、别名与关键词。
/// </summary>
public sealed class KnowledgeRoutingDocSignal
{
    public string OriginalFilename { get; init; } = "";
    public string TitleStem { get; init; } = "";
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
}
