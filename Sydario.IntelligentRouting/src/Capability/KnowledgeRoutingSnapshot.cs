/*
 * Keeps a cached list of a user's imported documents for one snapshot. It decides whether user
 * input refers to one of those documents by scoring the input against each document's filename,
 * title stem, aliases and keywords, and keeping the top scorer. It also renders a short catalog
 * section, in Chinese or English, that goes into a prompt. `HasDocuments` gates the catalog
 * output, and `FindBestMatch` (and `MatchesAny` through it) depends on the private scoring
 * helpers.
 */
namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// Short, cached inventory of the caller's imported knowledge documents for prompt injection.
/// Prevents "empty corpus" premises when bodies are not in the prompt (retrieval still hits them).
/// </summary>
public sealed class KnowledgeRoutingSnapshot
{
    public static KnowledgeRoutingSnapshot Empty { get; } = new();

    public string UserId { get; init; } = "";
    public int DocumentCount { get; init; }
    public IReadOnlyList<KnowledgeRoutingDocSignal> Documents { get; init; }
        = Array.Empty<KnowledgeRoutingDocSignal>();
    public DateTime LoadedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Both the declared count and the actual list must be non-empty, so a snapshot with
    /// `DocumentCount` set but no `Documents` renders nothing.
    /// </summary>
    public bool HasDocuments => DocumentCount > 0 && Documents.Count > 0;

    /// <summary>
    /// A later document wins only with a strictly higher score, so ties keep the earlier one. The
    /// result is accepted only at a score of 2 or more. For example, a single 4-letter keyword hit
    /// scores 1 and returns null, while a single 3-letter alias hit scores 2 and matches.
    /// </summary>
    public KnowledgeRoutingDocSignal? FindBestMatch(string userInput)
    {
        var text = (userInput ?? string.Empty).Trim();
        if (text.Length == 0 || Documents.Count == 0)
            return null;

        KnowledgeRoutingDocSignal? best = null;
        var bestScore = 0;
        foreach (var doc in Documents)
        {
            var score = ScoreMatch(text, doc);
            if (score > bestScore)
            {
                bestScore = score;
                best = doc;
            }
        }

        return bestScore >= 2 ? best : null;
    }

    public bool MatchesAny(string userInput) => FindBestMatch(userInput) != null;

    public string FormatPromptSection(string locale, int maxDocs = 12)
    {
        if (!HasDocuments)
            return string.Empty;

        var zh = locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(zh
            ? "## 用户知识库文档（短目录）"
            : "## User knowledge-base documents (short catalog)");
        sb.AppendLine(zh
            ? "下列为已导入且就绪的文档标题/别名。用户提到它们或相关专有内容时，应 call_tool knowledge_retrieval；禁止臆造文档正文。"
            : "Titles/aliases of ready imported docs. When the user refers to them or private facts from them, call_tool knowledge_retrieval; never invent document contents.");

        // The number of listed documents is clamped to the range 1–20 whatever `maxDocs` the
        // caller passes.
        foreach (var doc in Documents.Take(Math.Clamp(maxDocs, 1, 20)))
        {
            // Aliases identical to the title stem (ignoring case) are dropped as redundant, and at
            // most 4 of the rest are shown. Keywords are capped at 6.
            var aliases = doc.Aliases
                .Where(a => !string.Equals(a, doc.TitleStem, StringComparison.OrdinalIgnoreCase))
                .Take(4)
                .ToList();
            var aliasPart = aliases.Count > 0
                ? " | aliases: " + string.Join(", ", aliases)
                : "";
            var kwPart = doc.Keywords.Take(6).ToList() is { Count: > 0 } kw
                ? " | kw: " + string.Join(", ", kw)
                : "";
            sb.AppendLine($"- {doc.OriginalFilename}{aliasPart}{kwPart}");
        }

        // The overflow note counts from `DocumentCount`, not from the list length, so it reports
        // documents that may not be in `Documents` at all.
        if (DocumentCount > maxDocs)
        {
            sb.AppendLine(zh
                ? $"（另有 {DocumentCount - maxDocs} 份未列出；检索时仍可命中）"
                : $"({DocumentCount - maxDocs} more not listed; retrieval can still hit them)");
        }

        return sb.ToString();
    }

    /// <summary>
    /// All checks are case-insensitive substring tests, and the points add up. A filename without
    /// its extension gives 4 and a title stem of 2+ chars gives 3. Each alias gives 3 if it has 4+
    /// chars or 2 if it has 2–3. Each keyword gives 2 if it has 5+ chars or 1 if it has 3–4. For
    /// example, a matching stem plus a 5-char keyword totals 5.
    /// </summary>
    private static int ScoreMatch(string input, KnowledgeRoutingDocSignal doc)
    {
        var score = 0;

        if (!string.IsNullOrWhiteSpace(doc.OriginalFilename) &&
            input.Contains(StripExtension(doc.OriginalFilename), StringComparison.OrdinalIgnoreCase))
            score += 4;

        if (!string.IsNullOrWhiteSpace(doc.TitleStem) && doc.TitleStem.Length >= 2 &&
            input.Contains(doc.TitleStem, StringComparison.OrdinalIgnoreCase))
            score += 3;

        foreach (var alias in doc.Aliases)
        {
            if (alias.Length >= 2 && input.Contains(alias, StringComparison.OrdinalIgnoreCase))
                score += alias.Length >= 4 ? 3 : 2;
        }

        foreach (var keyword in doc.Keywords)
        {
            if (keyword.Length >= 3 && input.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                score += keyword.Length >= 5 ? 2 : 1;
        }

        return score;
    }

    /// <summary>
    /// If `Path` rejects the name, the raw filename is used, so scoring never throws here.
    /// </summary>
    private static string StripExtension(string filename)
    {
        try
        {
            return Path.GetFileNameWithoutExtension(filename);
        }
        catch
        {
            return filename;
        }
    }
}
