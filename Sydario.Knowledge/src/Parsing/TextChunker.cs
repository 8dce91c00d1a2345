using System.Security.Cryptography;
using System.Text;
using Sydario.Knowledge.Models;

namespace Sydario.Knowledge.Parsing;

/// <summary>
/// Cuts text into chunks of at most maxChars, ending at a paragraph or sentence break when one lies
/// in the last third of the window; consecutive chunks share up to overlap characters.
/// </summary>
public static class TextChunker
{
    private static readonly char[] SentenceEnds = ['。', '！', '？', '.', '!', '?', '；', ';'];

    public static IReadOnlyList<KnowledgeChunk> Chunk(Guid documentId, string userId, string? text, int maxChars, int overlap)
    {
        var chunks = new List<KnowledgeChunk>();
        var body = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        maxChars = Math.Max(50, maxChars);
        overlap = Math.Clamp(overlap, 0, maxChars / 2);
        var start = 0;
        while (start < body.Length)
        {
            var end = Math.Min(body.Length, start + maxChars);
            if (end < body.Length) end = FindBreak(body, start, end);
            var content = body[start..end].Trim();
            if (content.Length > 0)
                chunks.Add(NewChunk(documentId, userId, chunks.Count, content, $"{{\"start\":{start},\"end\":{end}}}"));
            if (end >= body.Length) break;
            start = Math.Max(start + 1, end - overlap);
        }
        return chunks;
    }

    internal static KnowledgeChunk NewChunk(Guid documentId, string userId, int index, string content, string locatorJson) => new()
    {
        Id = Guid.NewGuid(),
        DocumentId = documentId,
        UserId = userId,
        ChunkIndex = index,
        LocatorJson = locatorJson,
        Content = content,
        ContentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant(),
        TokenEstimate = EstimateTokens(content),
        CreatedAt = DateTime.UtcNow
    };

    /// <summary>The end of the window moved back to the last break in its final third (after the break character).</summary>
    private static int FindBreak(string text, int start, int end)
    {
        var min = start + (end - start) * 2 / 3;
        var para = text.LastIndexOf('\n', end - 1, end - min);
        if (para >= min) return para + 1;
        var sentence = text.LastIndexOfAny(SentenceEnds, end - 1, end - min);
        return sentence >= min ? sentence + 1 : end;
    }

    /// <summary>One token per CJK character, one per four other characters.</summary>
    private static int EstimateTokens(string s)
    {
        var cjk = s.Count(c => c is >= '\u3400' and <= '\u9fff');
        return cjk + (s.Length - cjk + 3) / 4;
    }
}
