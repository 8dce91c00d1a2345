namespace Sydario.Knowledge.Parsing;

/// <summary>The extensions the knowledge base imports (lower case, with the dot).</summary>
public static class KnowledgeDocumentFileTypes
{
    public static readonly IReadOnlyList<string> PlainText =
        [".txt", ".md", ".csv", ".log", ".xml", ".html", ".htm", ".yaml", ".yml", ".ini", ".conf", ".cfg"];

    public static readonly IReadOnlyList<string> Spreadsheet = [".xlsx", ".xlsm"];

    /// <summary>Plain text, JSON, Word and Excel; PDF only when a PDF text provider is present.</summary>
    public static IReadOnlyList<string> GetSupportedExtensions(bool includePdf) =>
        PlainText.Concat([".json", ".docx"]).Concat(Spreadsheet)
            .Concat(includePdf ? [".pdf"] : Array.Empty<string>())
            .ToList();
}
