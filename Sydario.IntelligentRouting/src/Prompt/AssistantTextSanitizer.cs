/*
 * Cleans assistant reply text before display. It removes leaked style markers and internal tool
 * identifiers, and it detects replies that hold nothing but punctuation or symbols.
 * StripLeakedStyleMarkers applies the compiled patterns in a fixed order, collapses leftover runs
 * of spaces or tabs, and returns empty when only punctuation remains. IsJunkBubbleText reuses the
 * same punctuation-only pattern.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Prompt;

public static class AssistantTextSanitizer
{
    public static string StripLeakedStyleMarkers(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? string.Empty;
        }

        // Order matters: the parenthetical form is removed first so its closing bracket is not
        // left behind. The trailing key-value form is then matched against the end of the
        // right-trimmed text; for example "Sure, tone=warm, detail=low" becomes "Sure".
        var run = ParentheticalStyleMarker.Replace(text, string.Empty);
        run = TrailingStyleKv.Replace(run.TrimEnd(), string.Empty).Trim();
        run = LeakedToolIds.Replace(run, string.Empty);
        run = Regex.Replace(run, @"[ \t]{2,}", " ").Trim();
        if (OrphanPunctuationOnly.IsMatch(run))
        {
            return string.Empty;
        }

        return run;
    }

    public static bool IsJunkBubbleText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var t = text.Trim();
        return OrphanPunctuationOnly.IsMatch(t);
    }

    private static readonly Regex ParentheticalStyleMarker = new(
        @"[（(]\s*tone\s*=[^）)]*[）)]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex TrailingStyleKv = new(
        @"\s*(?:,?\s*)?tone\s*=\s*[\w\-]+(?:\s*,\s*detail\s*=\s*[\w\-]+)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex OrphanPunctuationOnly = new(
        @"^[\s\p{P}\p{S}]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex LeakedToolIds = new(
        @"\b(?:ollama_inference|system_datetime|date_resolve|knowledge_retrieval|knowledge_stats|shell_command|document_ocr|identity_rename|referenced_documents_prepare|ImageGenerationTool|ImageEditTool)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
