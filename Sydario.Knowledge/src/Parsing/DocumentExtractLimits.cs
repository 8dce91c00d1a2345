namespace Sydario.Knowledge.Parsing;

/// <summary>Caps for spreadsheet extraction; null or 0 and below mean the extractor's default.</summary>
public sealed class DocumentExtractLimits
{
    public int? MaxRows { get; init; }
    public int? MaxColumns { get; init; }
    public int? SheetLimit { get; init; }
}
