using System.Text.RegularExpressions;

namespace Sydario.Knowledge.Routing;

/// <summary>Rule-based routing terms: aliases from the filename, keywords from the most frequent words of the text.</summary>
public static class KnowledgeTermExtractor
{
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "that", "this", "from", "are", "was", "were", "have", "has", "not",
        "you", "your", "our", "but", "all", "can", "will", "its", "into", "also", "than", "then", "there",
        "一个", "我们", "可以", "以及", "进行", "没有", "这个", "因为", "所以", "如果"
    };

    /// <summary>Filename terms plus up to 24 keywords that occur in the text.</summary>
    public static KnowledgeRoutingTerms Extract(string originalFilename, string? fullText)
    {
        var byName = FromFilenameOnly(originalFilename);
        var keywords = Regex.Matches(fullText ?? "", @"[A-Za-z][A-Za-z0-9\-]{2,}|[\u4e00-\u9fff]{2,8}")
            .Select(m => m.Value)
            .Where(w => !StopWords.Contains(w))
            .GroupBy(w => w, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .Take(24)
            .ToList();
        return new KnowledgeRoutingTerms { TitleStem = byName.TitleStem, Aliases = byName.Aliases, Keywords = keywords };
    }

    /// <summary>The stem and its parts (split at spaces, '_', '-', '.' and brackets) as aliases; no keywords.</summary>
    public static KnowledgeRoutingTerms FromFilenameOnly(string originalFilename)
    {
        var stem = Stem(originalFilename);
        var aliases = new List<string>();
        if (stem.Length > 0) aliases.Add(stem);
        foreach (var part in Regex.Split(stem, @"[\s_\-.·()（）\[\]【】]+"))
        {
            if (part.Length >= 2 && !aliases.Contains(part, StringComparer.OrdinalIgnoreCase))
                aliases.Add(part);
        }
        return new KnowledgeRoutingTerms { TitleStem = stem, Aliases = aliases.Take(16).ToList() };
    }

    internal static string Stem(string? filename) =>
        Path.GetFileNameWithoutExtension((filename ?? "").Trim()).Trim();
}
