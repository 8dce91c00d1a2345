using Sydario.Knowledge.Models;

namespace Sydario.Knowledge.Parsing;

/// <summary>Chunks a PDF page by page, so every chunk carries its page in the locator ({"page":n}).</summary>
public static class PdfPageChunker
{
    public static IReadOnlyList<KnowledgeChunk> Chunk(Guid documentId, string userId, IReadOnlyList<KnowledgePdfPageText> pages, int maxChars, int overlap)
    {
        var chunks = new List<KnowledgeChunk>();
        foreach (var page in pages)
        {
            foreach (var c in TextChunker.Chunk(documentId, userId, page.Text, maxChars, overlap))
                chunks.Add(TextChunker.NewChunk(documentId, userId, chunks.Count, c.Content,
                    $"{{\"page\":{page.PageIndex},\"source\":\"{page.Source}\"}}"));
        }
        return chunks;
    }
}
